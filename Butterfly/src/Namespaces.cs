// The namespace that LiveCards.xaml.cs imports (Butterfly.BasicControl); nothing in it is used, so
// it stays empty.
namespace Butterfly.BasicControl
{
}
