/*
 * Turns left-button mouse drags on an InkPresenter into strokes: the constructor hooks three
 * presenter events, and _stroke carries the stroke being drawn from button-down, through each
 * move, to button-up. Capturing the mouse on button-down keeps moves and the release reaching the
 * presenter even after the pointer leaves it.
 */
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;

namespace InkPointErase
{
    /// <summary>
    /// Collects mouse ink on an InkPresenter: pressing the left button starts a stroke with the
    /// default drawing attributes, moving adds points, releasing ends it.
    /// </summary>
    public class InkCollector
    {
        private InkPresenter _presenter;
        private Stroke _stroke;

        public DrawingAttributes DefaultDrawingAttributes { get; set; }

        public InkCollector(InkPresenter presenter)
        {
            _presenter = presenter;
            DefaultDrawingAttributes = new DrawingAttributes();
            _presenter.MouseLeftButtonDown += new MouseButtonEventHandler(Presenter_MouseLeftButtonDown);
            _presenter.MouseMove += new MouseEventHandler(Presenter_MouseMove);
            _presenter.MouseLeftButtonUp += new MouseButtonEventHandler(Presenter_MouseLeftButtonUp);
        }

        private void Presenter_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _presenter.CaptureMouse();
            StylusPointCollection points = new StylusPointCollection();
            System.Windows.Point p = e.GetPosition(_presenter);
            points.Add(new StylusPoint(p.X, p.Y));
            _stroke = new Stroke(points);
            _stroke.DrawingAttributes = DefaultDrawingAttributes;
            _presenter.Strokes.Add(_stroke);
        }

        private void Presenter_MouseMove(object sender, MouseEventArgs e)
        {
            // Null means no button press began on the presenter, so moves without a press add no
            // points.
            if (_stroke == null) return;
            System.Windows.Point p = e.GetPosition(_presenter);
            _stroke.StylusPoints.Add(new StylusPoint(p.X, p.Y));
        }

        private void Presenter_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A release with no matching press, such as one whose press happened outside the
            // presenter, is ignored.
            if (_stroke == null) return;
            _stroke = null;
            _presenter.ReleaseMouseCapture();
        }
    }
}
