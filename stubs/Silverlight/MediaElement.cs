// Stand-in of Silverlight's MediaElement. Nothing is decoded or heard: a source opens later on the UI
// thread, lasts a fixed stand-in clip length, and Position runs on the UI clock while it plays;
// MediaEnded comes once at the end of a play that was not stopped or paused. An empty source never opens.
// A play that starts is reported to the page ("sound: URI"), which stands in for the speaker.
using System.IO;
using System.Windows.Media;
using System.Windows.Threading;
using Silverlight.StandIn;

namespace System.Windows.Controls
{
    public sealed class MediaElement : FrameworkElement
    {
        /// <summary>Stand-in: how long every opened clip lasts.</summary>
        public static readonly TimeSpan ClipLength = TimeSpan.FromSeconds(1);

        Uri source, heard;
        bool opened, playRequested;
        long generation;
        TimeSpan position, startedAt;

        public double Volume { get; set; } = 0.5;
        public bool AutoPlay { get; set; } = true;
        public MediaElementState CurrentState { get; private set; } = MediaElementState.Closed;
        public event RoutedEventHandler MediaEnded;

        public Duration NaturalDuration { get { return new Duration(opened ? ClipLength : TimeSpan.Zero); } }

        public Uri Source
        {
            get { return source; }
            set
            {
                source = heard = value;
                long g = Close();
                if (value != null)
                    HttpFetch.Get(value, (bytes, error) => { if (g == generation && error == null) Open(bytes.Length > 0, g); });
            }
        }

        public void SetSource(Stream stream)
        {
            long g = Close();
            heard = stream is System.Net.DownloadedStream ? ((System.Net.DownloadedStream)stream).Address : null;
            long length = stream.CanSeek ? stream.Length : 1;
            Dispatcher.Post(() => Open(length > 0, g));
        }

        long Close()
        {
            opened = false;
            playRequested = false;
            position = TimeSpan.Zero;
            CurrentState = MediaElementState.Opening;
            return ++generation;
        }

        void Open(bool decodable, long g)
        {
            if (g != generation || !decodable) return;
            opened = true;
            CurrentState = MediaElementState.Stopped;
            if (g == generation && (AutoPlay || playRequested)) Play();
        }

        public TimeSpan Position
        {
            get { return CurrentState == MediaElementState.Playing ? Min(position + (Dispatcher.Now - startedAt), ClipLength) : position; }
            set
            {
                position = Min(value, ClipLength);
                if (CurrentState == MediaElementState.Playing) Play();
            }
        }

        static TimeSpan Min(TimeSpan a, TimeSpan b) { return a < b ? a : b; }

        public void Play()
        {
            if (!opened) { playRequested = true; return; }
            if (CurrentState == MediaElementState.Playing) position = Position;
            else HostPage.Report("sound: " + heard); // what a person would hear starting
            if (position >= ClipLength) position = TimeSpan.Zero;
            CurrentState = MediaElementState.Playing;
            startedAt = Dispatcher.Now;
            long g = ++generation;
            Dispatcher.Schedule(Dispatcher.Now + (ClipLength - position), () =>
            {
                if (g != generation) return;
                position = ClipLength;
                CurrentState = MediaElementState.Paused;
                if (MediaEnded != null) MediaEnded(this, new RoutedEventArgs { OriginalSource = this });
            });
        }

        public void Pause()
        {
            if (CurrentState != MediaElementState.Playing) return;
            position = Position;
            CurrentState = MediaElementState.Paused;
            generation++;
        }

        public void Stop()
        {
            playRequested = false;
            position = TimeSpan.Zero;
            if (opened) { CurrentState = MediaElementState.Stopped; generation++; }
        }
    }
}
