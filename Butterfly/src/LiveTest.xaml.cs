/*
 * Hosts one test picked by an id string and replaces its own Content with a new control for that
 * test. Create copies the handlers already attached to Test_Close onto the new control, so
 * listeners must subscribe before Create is called. An unknown id clears the content and raises
 * Test_Close at once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace Butterfly
{
    public partial class LiveTest : UserControl
    {
        public event EventHandler Test_Close;

        public LiveTest()
        {
            InitializeComponent();

            Test_Close = null;
        }

        /// <summary>
        /// Forwards the exit click to the listeners, with the clicked element as the sender.
        /// </summary>
        private void OnExitTest(object sender, MouseButtonEventArgs e)
        {
            if (Test_Close != null)
                Test_Close(sender, e);
        }

        public void Create(string id)
        {
            if (id == "math01")
            {        
                LiveMath01 math01= new LiveMath01();
                // Adding the whole delegate attaches every handler subscribed at this point;
                // handlers added to LiveTest later do not reach the child.
                if (Test_Close != null) 
                    math01.Test_Close += this.Test_Close;
                this.Content = math01;
            }
            else if (id == "math02")
            {
                LiveMath02 math02 = new LiveMath02();
                if (Test_Close != null) 
                    math02.Test_Close += this.Test_Close;
                this.Content = math02;
            }
            else if (id == "math03" || id == "math04" || id == "math05")
            {
                // Three ids share one control type, and the id is passed in to choose the variant.
                LiveMath03 math03 = new LiveMath03(id);
                if (Test_Close != null) 
                    math03.Test_Close += this.Test_Close;
                this.Content = math03;
            }
            else if (id == "cognize01")
            {
                LiveCognize01 cognize = new LiveCognize01();
                if (Test_Close != null) 
                    cognize.Test_Close += this.Test_Close;
                this.Content = cognize;
            }
            else if (id == "literacy01")
            {
                LiveLiteracy01 literacy = new LiveLiteracy01();
                if (Test_Close != null) 
                    literacy.Test_Close += this.Test_Close;
                this.Content = literacy;
            }
            else if (id == "write01")
            {
                LiveWrite01 write = new LiveWrite01();
                if (Test_Close != null) 
                    write.Test_Close += this.Test_Close;
                this.Content = write;
            }
            else
            {
                // Raised with this control as sender and null arguments, so listeners close the
                // empty view.
                this.Content = null;
                if (Test_Close != null) 
                    Test_Close(this, null);
            }
        }
    }
}
