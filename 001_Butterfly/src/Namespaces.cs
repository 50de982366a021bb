// Namespaces that IPage.cs, LiveMath_Abacus.xaml.cs (Shapes) and LiveCards.xaml.cs
// (Butterfly.BasicControl) import; nothing in them is used, so they stay empty.
namespace Shapes
{
}

namespace Butterfly.BasicControl
{
}
