// Namespaces that IPage.cs, LiveMath_Abacus.xaml.cs (Shapes), LiveCards.xaml.cs
// (Butterfly.BasicControl) and several views (System.Windows.Resources) import; nothing in them
// is used, so they stay empty.
namespace Shapes
{
}

namespace Butterfly.BasicControl
{
}

namespace System.Windows.Resources
{
}
