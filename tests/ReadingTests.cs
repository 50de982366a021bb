using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Silverlight.StandIn;
using Xunit;

namespace Tests
{
    public class ReadingTests
    {
        static int n;
        static void D(Reader r, string name) { System.IO.File.WriteAllText("/tmp/rd/" + (++n) + "_" + name + ".txt", Tree.Dump() + "\n" + string.Join("\n", r.Server.Requests.Skip(60)) + "\nLOG\n" + string.Join("\n", HostPage.Log.Where(l => !l.StartsWith("full"))) + "\nERR\n" + string.Join("\n", HostPage.Errors)); }

        [Fact]
        public void Explore()
        {
            using (var r = new Reader())
            {
                r.Click("imgCover#2"); r.Click("imgCover#2", then: 10);
                r.Click("下一页"); r.Click("下一页", then: 5);
                r.Click("ctlNewText", then: 1);
                r.Click("床前明月光，", 30, 5, then: 3); D(r, "xchar");
                var bd = (Border)r.Find("bdXChar");
                var bar = (UIElement)VisualTreeHelper.GetParent(VisualTreeHelper.GetParent(r.Find("关闭")));
                UserInput.Drag(bar, new Point(10, 5), new Point(110, 55));
                Assert.Equal(new Thickness(100, 50, 0, 0), bd.Margin);
                r.Hover("关闭");
                Assert.Equal(-22, ((TranslateTransform)((Image)r.Find("imgCtrl")).RenderTransform).X);
                r.Click("关闭", then: 1); D(r, "close");
                Assert.False(r.Shows("bdXChar"));
            }
        }
    }
}
