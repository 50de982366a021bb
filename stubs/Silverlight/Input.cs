// Stand-in of Silverlight's System.Windows.Input types. The stand-in has no pointer: the host and the
// tests deliver input to elements through Silverlight.StandIn.UserInput, which fills these arguments.
namespace System.Windows.Input
{
    public class MouseEventArgs : RoutedEventArgs
    {
        internal Point Position;
        public bool Handled { get; set; }
        /// <summary>Stand-in: the point the input was given at, relative to the element it was delivered to.</summary>
        public Point GetPosition(UIElement relativeTo) { return Position; }
    }

    public class MouseButtonEventArgs : MouseEventArgs { }

    public delegate void MouseEventHandler(object sender, MouseEventArgs e);
    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);

    public class KeyEventArgs : RoutedEventArgs
    {
        internal KeyEventArgs(Key key) { Key = key; }
        public Key Key { get; private set; }
        public bool Handled { get; set; }
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    public enum Key
    {
        None = 0, Back = 1, Tab = 2, Enter = 3, Shift = 4, Ctrl = 5, Alt = 6, CapsLock = 7, Escape = 8, Space = 9,
        PageUp = 10, PageDown = 11, End = 12, Home = 13, Left = 14, Up = 15, Right = 16, Down = 17, Insert = 18, Delete = 19,
        D0 = 20, D1, D2, D3, D4, D5, D6, D7, D8, D9,
        A = 30, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        NumPad0 = 68, NumPad1, NumPad2, NumPad3, NumPad4, NumPad5, NumPad6, NumPad7, NumPad8, NumPad9,
        Unknown = 255
    }

    public sealed class Cursor
    {
        readonly string name;
        internal Cursor(string name) { this.name = name; }
        public override string ToString() { return name; }
    }

    public static class Cursors
    {
        public static readonly Cursor Hand = new Cursor("Hand");
    }
}
