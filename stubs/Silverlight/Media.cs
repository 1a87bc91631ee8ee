// Stand-in for the Smooth Streaming media element and Silverlight's PlayReady licensing. The element
// opens progressive media with Debian's mediainfo (duration and size) and Smooth Streaming sources by
// reading the manifest from its URL, and advances its position at its playback rate on the
// dispatcher's clock while playing. The licence store holds no licence and the licence server
// always refuses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;

namespace System.Windows.Media
{
    public enum MediaStreamType { Audio, Video, Script }
    public enum ContentKeyType { Unprotected, Aes128Bit }

    public class TimelineMarker
    {
        public string Type { get; set; }
        public string Text { get; set; }
        public TimeSpan Time { get; set; }
    }

    public class TimelineMarkerRoutedEventArgs : RoutedEventArgs
    {
        public TimelineMarker Marker { get; internal set; }
    }

    public class AcquireLicenseCompletedEventArgs : EventArgs
    {
        public Exception Error { get; internal set; }
    }

    public class MediaLicense
    {
        public Guid KeyId { get; }
        public DateTimeOffset? ExpirationDate { get; }
        public bool Usable { get; }
    }

    public static class LicenseManagement
    {
        /// <summary>The licence store holds no licence.</summary>
        public static IEnumerable<MediaLicense> SelectLicenses(Guid keyId) => new MediaLicense[0];
    }

    public class LicenseAcquirer
    {
        public Uri LicenseServerUriOverride { get; set; }
        public string ChallengeCustomData { get; set; }
        public event EventHandler<AcquireLicenseCompletedEventArgs> AcquireLicenseCompleted;

        /// <summary>The licence server always refuses: the request completes with an error.</summary>
        public void AcquireLicenseAsync(Guid keyId, ContentKeyType keyType, Guid serviceId) =>
            Dispatcher.Main.BeginInvoke(() => AcquireLicenseCompleted?.Invoke(this, new AcquireLicenseCompletedEventArgs { Error = Refusal() }));

        internal static Exception Refusal() => new InvalidOperationException("6002 AG_E_LICENSE_ACQUISITION_FAILED: the licence server refused");
    }
}

namespace Microsoft.Web.Media.SmoothStreaming
{
    public enum SmoothStreamingMediaElementState { Closed, Opening, Buffering, Playing, Paused, Stopped, Individualizing, AcquiringLicense }

    public class TrackInfo { public ulong Bitrate { get; internal set; } }

    public class StreamInfo
    {
        public MediaStreamType Type { get; internal set; }
        public IDictionary<string, string> Attributes { get; internal set; }
        public IList<TrackInfo> AvailableTracks { get; internal set; }
        public IList<TrackInfo> SelectedTracks { get; private set; }
        /// <summary>
        /// The flush argument is ignored and the list is only stored, so no download restarts after
        /// the selection.
        /// </summary>
        public void SelectTracks(IList<TrackInfo> tracks, bool flush) => SelectedTracks = tracks;
    }

    public class SegmentInfo { public IList<StreamInfo> AvailableStreams { get; internal set; } }
    public class ManifestInfo { public IList<SegmentInfo> Segments { get; internal set; } }

    public class SmoothStreamingErrorEventArgs : EventArgs
    {
        public int ErrorCode { get; internal set; }
        public string ErrorMessage { get; internal set; }
    }

    public class TrackChangedEventArgs : EventArgs { public TrackInfo NewTrack { get; internal set; } }

    public class SmoothStreamingMediaElement : System.Windows.Controls.Control
    {
        Uri source, smoothSource;
        TimeSpan position;
        readonly DispatcherTimer clock = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };

        public SmoothStreamingMediaElement() { clock.Tick += Advance; }

        public SmoothStreamingMediaElementState CurrentState { get; private set; }
        public bool AutoPlay { get; set; } = true;
        public double Volume { get; set; } = 0.5;
        public bool IsMuted { get; set; }
        public double BufferingProgress { get; private set; }
        public int NaturalVideoWidth { get; private set; }
        public int NaturalVideoHeight { get; private set; }
        public Duration NaturalDuration { get; private set; }
        public TimeSpan StartPosition { get; private set; }
        public TimeSpan EndPosition { get; private set; }
        public List<TimelineMarker> Markers { get; } = new List<TimelineMarker>();
        public ManifestInfo ManifestInfo { get; private set; }
        public LicenseAcquirer LicenseAcquirer { get; set; }
        public double PlaybackRate { get; private set; } = 1;

        public event RoutedEventHandler MediaOpened;
        public event RoutedEventHandler MediaEnded;
        public event RoutedEventHandler CurrentStateChanged;
        public event RoutedEventHandler BufferingProgressChanged;
        public event EventHandler<ExceptionRoutedEventArgs> MediaFailed;
        public event EventHandler<TimelineMarkerRoutedEventArgs> MarkerReached;
        public event EventHandler<SmoothStreamingErrorEventArgs> SmoothStreamingErrorOccurred;
        public event EventHandler ManifestReady;
        public event EventHandler<TrackChangedEventArgs> DownloadTrackChanged;

        /// <summary>Progressive media: opened with mediainfo, from its URL or file.</summary>
        public Uri Source
        {
            get => source;
            set
            {
                source = value;
                if (value != null) OpenProgressive(value.IsFile ? value.LocalPath : value.AbsoluteUri);
                else Close();
            }
        }

        /// <summary>A Smooth Streaming manifest, read from its URL.</summary>
        public Uri SmoothStreamingSource
        {
            get => smoothSource;
            set
            {
                smoothSource = value;
                if (value == null) { Close(); return; }
                SetState(SmoothStreamingMediaElementState.Opening);
                // A manifest that can't be downloaded or isn't XML is a Smooth Streaming error.
                Dispatcher.Main.Background(() => XElement.Parse(new System.Net.WebClient().DownloadString(value)), ManifestRead,
                    e => SmoothStreamingErrorOccurred?.Invoke(this, new SmoothStreamingErrorEventArgs { ErrorCode = 4001, ErrorMessage = "Manifest failed: " + e.Message }));
            }
        }

        public TimeSpan Position
        {
            get => position;
            set => position = value < TimeSpan.Zero ? TimeSpan.Zero : value > EndPosition ? EndPosition : value;
        }

        public void SetSource(System.IO.Stream stream)
        {
            // Only a FileStream is accepted here. Its path is taken and the stream closed before
            // mediainfo reopens the file, whereas Silverlight reads media from any stream.
            string path = ((System.IO.FileStream)stream).Name;
            stream.Close();
            OpenProgressive(path);
        }

        public void SetPlaybackRate(double rate) => PlaybackRate = rate;

        public void Play()
        {
            if (CurrentState == SmoothStreamingMediaElementState.Closed || CurrentState == SmoothStreamingMediaElementState.Opening) return;
            SetState(SmoothStreamingMediaElementState.Playing);
        }

        public void Pause() => SetState(SmoothStreamingMediaElementState.Paused);

        public void Stop()
        {
            position = TimeSpan.Zero;
            SetState(SmoothStreamingMediaElementState.Stopped);
        }

        /// <summary>Host side: the network delivers the stream slowly; 1 means fully buffered again.</summary>
        public void Buffer(double progress)
        {
            SetState(progress < 1 ? SmoothStreamingMediaElementState.Buffering : SmoothStreamingMediaElementState.Playing);
            BufferingProgress = progress;
            BufferingProgressChanged?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        }

        void Close()
        {
            if (source == null && smoothSource == null) SetState(SmoothStreamingMediaElementState.Closed);
        }

        void OpenProgressive(string location)
        {
            SetState(SmoothStreamingMediaElementState.Opening);
            Dispatcher.Main.Background(() => MediaInfo(location), info =>
            {
                if (info.Length < 3 || !double.TryParse(info[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double ms))
                    Fail(new InvalidOperationException("3001 AG_E_INVALID_FILE_FORMAT"));
                else Opened(ms, int.Parse(info[1]), int.Parse(info[2]));
            }, Fail);
        }

        static string[] MediaInfo(string location)
        {
            var run = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mediainfo", "\"--Inform=Video;%Duration%|%Width%|%Height%\" \"" + location + "\"")
                { UseShellExecute = false, RedirectStandardOutput = true });
            string output = run.StandardOutput.ReadToEnd().Trim();
            run.WaitForExit();
            return output.Split('|');
        }

        void ManifestRead(XElement root)
        {
            double scale = (double?)root.Attribute("TimeScale") ?? 10000000;
            var streams = root.Elements("StreamIndex").Select(s => new StreamInfo
            {
                Type = (MediaStreamType)Enum.Parse(typeof(MediaStreamType), (string)s.Attribute("Type"), true),
                Attributes = s.Attributes().ToDictionary(a => a.Name.LocalName, a => a.Value),
                AvailableTracks = s.Elements("QualityLevel").Select(q => new TrackInfo { Bitrate = (ulong)q.Attribute("Bitrate") }).ToList(),
            }).ToList();
            streams.ForEach(s => s.SelectTracks(s.AvailableTracks, false));
            ManifestInfo = new ManifestInfo { Segments = new List<SegmentInfo> { new SegmentInfo { AvailableStreams = streams } } };
            ManifestReady?.Invoke(this, EventArgs.Empty);
            if (root.Element("Protection") != null)
            {
                // Protected content fails at once with the refusal. The LicenseAcquirer property
                // is never used and its AcquireLicenseCompleted is not raised, whereas the real
                // element sends a licence request.
                SetState(SmoothStreamingMediaElementState.AcquiringLicense);
                Fail(LicenseAcquirer.Refusal());
                return;
            }
            StreamInfo video = streams.First(s => s.Type == MediaStreamType.Video);
            TrackInfo track = video.SelectedTracks.OrderBy(t => t.Bitrate).LastOrDefault();
            if (track != null) DownloadTrackChanged?.Invoke(this, new TrackChangedEventArgs { NewTrack = track });
            XElement level = root.Element("StreamIndex").Element("QualityLevel");
            Opened((double)root.Attribute("Duration") * 1000 / scale, (int?)level.Attribute("MaxWidth") ?? 0, (int?)level.Attribute("MaxHeight") ?? 0);
        }

        void Opened(double milliseconds, int width, int height)
        {
            NaturalDuration = new Duration(TimeSpan.FromMilliseconds(milliseconds));
            EndPosition = NaturalDuration.TimeSpan;
            NaturalVideoWidth = width;
            NaturalVideoHeight = height;
            position = TimeSpan.Zero;
            MediaOpened?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
            SetState(AutoPlay ? SmoothStreamingMediaElementState.Playing : SmoothStreamingMediaElementState.Stopped);
        }

        void Fail(Exception e)
        {
            SetState(SmoothStreamingMediaElementState.Closed);
            MediaFailed?.Invoke(this, new ExceptionRoutedEventArgs(e) { OriginalSource = this });
        }

        void SetState(SmoothStreamingMediaElementState state)
        {
            if (state == SmoothStreamingMediaElementState.Playing) clock.Start(); else clock.Stop();
            if (CurrentState == state) return;
            CurrentState = state;
            CurrentStateChanged?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        }

        void Advance(object sender, EventArgs e)
        {
            TimeSpan from = position, step = TimeSpan.FromTicks((long)(clock.Interval.Ticks * PlaybackRate));
            position = from + step > EndPosition ? EndPosition : from + step;
            foreach (var marker in Markers.Where(m => m.Time > from && m.Time <= position).ToList())
                MarkerReached?.Invoke(this, new TimelineMarkerRoutedEventArgs { Marker = marker, OriginalSource = this });
            if (position < EndPosition) return;
            SetState(SmoothStreamingMediaElementState.Paused);
            MediaEnded?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        }
    }
}
