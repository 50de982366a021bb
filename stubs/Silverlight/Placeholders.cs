// Stand-in: Silverlight namespaces that the reader's files import without using a member of them,
// and the Shapes the views draw with (plain objects, nothing drawn).
using System.Windows.Media;

namespace System.Windows.Automation { public static class AutomationProperties { } }
namespace System.Windows.Automation.Peers { public abstract class AutomationPeer { } }
namespace System.Windows.Automation.Provider { public interface IRawElementProviderSimple { } }
namespace System.Windows.Resources { public class StreamResourceInfo { } }

namespace System.Windows.Shapes
{
    public abstract class Shape : FrameworkElement
    {
        public Brush Fill { get; set; }
        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; } = 1;
    }

    public sealed class Rectangle : Shape
    {
        public double RadiusX { get; set; }
        public double RadiusY { get; set; }
    }

    public sealed class Ellipse : Shape { }
}
