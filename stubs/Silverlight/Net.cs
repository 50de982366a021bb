// Stand-in of Silverlight's System.Net.WebClient: a real HTTP GET (through HttpClient), the whole body
// buffered in a seekable MemoryStream, the reply raised later on the UI thread; a relative Uri is taken
// against the page's origin; a failure or a non-2xx status comes back as e.Error.
using System.ComponentModel;
using System.IO;
using Silverlight.StandIn;

namespace System.Net
{
    public delegate void OpenReadCompletedEventHandler(object sender, OpenReadCompletedEventArgs e);

    public class OpenReadCompletedEventArgs : AsyncCompletedEventArgs
    {
        readonly Stream result;
        internal OpenReadCompletedEventArgs(Stream result, Exception error, object userState) : base(error, false, userState) { this.result = result; }
        public Stream Result { get { RaiseExceptionIfNecessary(); return result; } }
    }

    public class WebClient
    {
        public event OpenReadCompletedEventHandler OpenReadCompleted;

        public void OpenReadAsync(Uri address) { OpenReadAsync(address, null); }

        public void OpenReadAsync(Uri address, object userState)
        {
            HttpFetch.Get(address, (bytes, error) =>
            {
                if (OpenReadCompleted != null)
                    OpenReadCompleted(this, new OpenReadCompletedEventArgs(bytes != null ? new DownloadedStream(bytes, address) : null, error, userState));
            });
        }
    }

    /// <summary>Stand-in: a downloaded body that keeps its address, so a MediaElement can say what it plays.</summary>
    internal sealed class DownloadedStream : MemoryStream
    {
        internal DownloadedStream(byte[] bytes, Uri address) : base(bytes, false) { Address = address; }
        internal readonly Uri Address;
    }
}
