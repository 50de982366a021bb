// Stand-in of Silverlight's System.Windows.Media.Animation: storyboards run on the UI clock, write
// their values through each frame ("write-through": a later local write wins), end on their To
// values and raise Completed (sender: the Storyboard) later on the UI thread. Stop ends a run
// without Completed; the storyboard begun last owns a target property.
using System.Collections.Generic;
using System.Windows.Markup;
using System.Windows.Threading;

namespace System.Windows.Media.Animation
{
    public interface IEasingFunction
    {
        double Ease(double normalizedTime);
    }

    public enum EasingMode { EaseOut, EaseIn, EaseInOut }

    public abstract class EasingFunctionBase : DependencyObject, IEasingFunction
    {
        public EasingMode EasingMode { get; set; } = EasingMode.EaseOut;
        protected abstract double EaseInCore(double normalizedTime);
        public double Ease(double t)
        {
            switch (EasingMode)
            {
                case EasingMode.EaseIn: return EaseInCore(t);
                case EasingMode.EaseOut: return 1 - EaseInCore(1 - t);
                default: return t < 0.5 ? EaseInCore(t * 2) / 2 : 1 - EaseInCore((1 - t) * 2) / 2;
            }
        }
    }

    public class CubicEase : EasingFunctionBase
    {
        protected override double EaseInCore(double t) { return t * t * t; }
    }

    public struct RepeatBehavior
    {
        public bool IsForever { get; private set; }
        public static RepeatBehavior Forever { get { return new RepeatBehavior { IsForever = true }; } }
    }

    public abstract class Timeline : DependencyObject
    {
        internal Dictionary<string, object> nameScope;
        internal DependencyObject target;
        internal string targetName;
        internal PropertyPath targetProperty;
        public Duration Duration { get; set; } = Duration.Automatic;
        public RepeatBehavior RepeatBehavior { get; set; }
        public event EventHandler Completed;
        internal void RaiseCompleted() { if (Completed != null) Completed(this, EventArgs.Empty); }
        internal abstract TimeSpan Length { get; }
    }

    public sealed class TimelineCollection : List<Timeline> { }

    public sealed class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }
        public IEasingFunction EasingFunction { get; set; }
        internal override TimeSpan Length { get { return Duration.HasTimeSpan ? Duration.TimeSpan : TimeSpan.FromSeconds(1); } }
    }

    [ContentProperty("Children")]
    public sealed class Storyboard : Timeline
    {
        static readonly TimeSpan Frame = TimeSpan.FromMilliseconds(20);
        static readonly List<Storyboard> running = new List<Storyboard>();
        static readonly Dictionary<(DependencyObject, DependencyProperty), Storyboard> owners = new Dictionary<(DependencyObject, DependencyProperty), Storyboard>();
        static bool ticking;

        class Track
        {
            public DoubleAnimation Anim;
            public DependencyObject Target;
            public DependencyProperty Property;
            public Reflection.PropertyInfo Clr;
            public double From, To;
        }

        readonly List<Track> tracks = new List<Track>();
        TimeSpan started;

        public TimelineCollection Children { get; } = new TimelineCollection();

        internal static void ResetAll()
        {
            running.Clear();
            owners.Clear();
            ticking = false;
        }

        public static void SetTarget(Timeline timeline, DependencyObject target) { timeline.target = target; }
        public static void SetTargetName(Timeline element, string name) { element.targetName = name; }
        public static void SetTargetProperty(Timeline element, PropertyPath path) { element.targetProperty = path; }

        internal override TimeSpan Length
        {
            get
            {
                if (Duration.HasTimeSpan) return Duration.TimeSpan;
                TimeSpan max = TimeSpan.Zero;
                foreach (Timeline t in Children) if (t.Length > max) max = t.Length;
                return max;
            }
        }

        public void Begin()
        {
            Stop();
            started = Dispatcher.Now;
            Collect(this, null, null);
            foreach (Track t in tracks) if (t.Property != null) owners[(t.Target, t.Property)] = this;
            running.Add(this);
            if (!ticking)
            {
                ticking = true;
                Dispatcher.Schedule(Dispatcher.Now + Frame, Tick);
            }
        }

        /// <summary>
        /// Stop only drops this storyboard's tracks and its ownership entries, so whatever value
        /// the last frame wrote stays on the target. Silverlight's Stop instead removes the
        /// animated value, and the property shows its base value again.
        /// </summary>
        public void Stop()
        {
            running.Remove(this);
            foreach (Track t in tracks)
                if (t.Property != null && owners.TryGetValue((t.Target, t.Property), out Storyboard o) && o == this) owners.Remove((t.Target, t.Property));
            tracks.Clear();
        }

        void Collect(Timeline timeline, DependencyObject target, PropertyPath path)
        {
            target = timeline.target ?? (timeline.targetName != null ? Resolve(timeline) : null) ?? target;
            path = timeline.targetProperty ?? path;
            Storyboard sb = timeline as Storyboard;
            if (sb != null)
            {
                foreach (Timeline child in sb.Children) Collect(child, target, path);
                return;
            }
            DoubleAnimation da = (DoubleAnimation)timeline;
            if (target == null || path == null) throw new InvalidOperationException("Cannot resolve the animation's target or property.");
            var track = new Track { Anim = da, Target = target, Property = path.Property ?? DependencyProperty.Find(target.GetType(), path.Path) };
            // Where the path names no dependency property, this stub falls back to a plain CLR
            // property. It takes the last dotted segment of the path after trimming the brackets,
            // so "(Border.Opacity)" gives Opacity. Silverlight animates only dependency
            // properties. Such CLR tracks get no entry in the owners table, so two storyboards on
            // the same CLR property both write every frame.
            if (track.Property == null)
            {
                track.Clr = target.GetType().GetProperty(path.Path.Trim('(', ')').Substring(path.Path.Trim('(', ')').LastIndexOf('.') + 1));
                if (track.Clr == null) throw new InvalidOperationException("Cannot resolve TargetProperty " + path.Path);
            }
            double current = Convert.ToDouble(track.Property != null ? target.GetValue(track.Property) : track.Clr.GetValue(target));
            if (double.IsNaN(current)) current = 0;
            track.From = da.From ?? current;
            track.To = da.To ?? current;
            tracks.Add(track);
        }

        DependencyObject Resolve(Timeline t)
        {
            Dictionary<string, object> scope = t.nameScope ?? nameScope;
            return scope != null && scope.TryGetValue(t.targetName, out object o) ? o as DependencyObject : null;
        }

        static void Tick()
        {
            foreach (Storyboard sb in running.ToArray())
                if (running.Contains(sb)) Dispatcher.Invoke(sb.Step);
            if (running.Count > 0) Dispatcher.Schedule(Dispatcher.Now + Frame, Tick);
            else ticking = false;
        }

        void Step()
        {
            TimeSpan elapsed = Dispatcher.Now - started;
            foreach (Track t in tracks)
            {
                if (t.Property != null && (!owners.TryGetValue((t.Target, t.Property), out Storyboard o) || o != this)) continue;
                double len = t.Anim.Length.TotalMilliseconds;
                double p = len <= 0 ? 1 : Math.Min(1, elapsed.TotalMilliseconds / len);
                if (t.Anim.EasingFunction != null) p = t.Anim.EasingFunction.Ease(p);
                double v = t.From + (t.To - t.From) * p;
                if (t.Property != null) t.Target.SetValue(t.Property, v);
                else t.Clr.SetValue(t.Target, v);
            }
            if (elapsed < Length) return;
            if (RepeatBehavior.IsForever)
            {
                started = Dispatcher.Now;
                return;
            }
            Stop();
            Dispatcher.Invoke(RaiseCompleted);
        }
    }
}
