/*
 * Runs the player through a plugin host, both in and out of the browser, against a local HTTP
 * server. The server holds media, manifests, captions and reply files written when the class
 * loads. Each test starts the app with init parameters, advances time with Run, and reads three
 * things: the page's named elements, the script calls made to the host page and the console output
 * captured for that test. Out-of-browser runs keep their cache and log under a videos folder made
 * fresh per test, so downloads from one test are not found by another.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Microsoft.Web.Media.SmoothStreaming;
using VideoPlayer;
using Xunit;

/// <summary>The player in and out of the browser, served by a web server on this machine from files made here.</summary>
public class SilverlightTests : IDisposable
{
    /// <summary>
    /// Declared before Origin because static fields are initialised in textual order and Serve
    /// writes into this folder.
    /// </summary>
    static readonly string Served = Path.Combine(Path.GetTempPath(), "served-" + Guid.NewGuid());
    /// <summary>
    /// Built once per run and shared with LauncherTests, so both classes use the same server.
    /// </summary>
    internal static readonly string Origin = Serve();
    readonly TextWriter console = Console.Out;
    readonly StringWriter output = new StringWriter();
    App app;
    Page page;

    static string Serve()
    {
        // Binding port 0 lets the system choose a free port. The probe is stopped at once so that
        // HttpListener can take that port.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string origin = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        Directory.CreateDirectory(Served);
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "clip.mp4"), Path.Combine(Served, "clip.mp4"));
        string manifest = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "video.csm"));
        var files = new Dictionary<string, string>
        {
            ["video.csm"] = manifest,
            ["locked.csm"] = manifest.Replace("</SmoothStreamingMedia>", "<Protection /></SmoothStreamingMedia>"),
            ["clip.smi"] = "<SAMI><STYLE>.ENCC { lang: en-US; } .FRCC { lang: fr; }</STYLE><BODY>"
                + "<SYNC Start=500><P Class=ENCC>Hello &amp; welcome</P><P Class=FRCC>Bonjour</P></SYNC>"
                + "<SYNC Start=1500><P Class=ENCC>&nbsp;</P><P Class=FRCC>&nbsp;</P></SYNC></BODY></SAMI>",
            ["found.ismf"] = origin + "video.csm", ["login.ismf"] = "You are not logged in", ["gone.ismf"] = "Video not found",
            ["list.playlist"] = "clip.mp4\r\nvideo.csm\r\n", ["text.mp4"] = "not a video", ["text.csm"] = "not a manifest",
            ["high.csm"] = manifest.Replace("\"1500000\"", "\"2500000\"").Replace("\"800000\"", "\"2100000\""),
        };
        foreach (var f in files) File.WriteAllText(Path.Combine(Served, f.Key), f.Value);
        var server = new HttpListener();
        server.Prefixes.Add(origin);
        server.Start();
        // A background thread, so its endless loop does not keep the test process alive. Each
        // request is answered with the file's bytes or a 404.
        new System.Threading.Thread(() =>
        {
            while (true)
            {
                var context = server.GetContext();
                // The URL path is mapped straight into the served folder, so "/clip.mp4" becomes
                // Served/clip.mp4.
                string path = Path.Combine(Served, context.Request.Url.AbsolutePath.TrimStart('/'));
                context.Response.StatusCode = File.Exists(path) ? 200 : 404;
                if (File.Exists(path)) using (var file = File.OpenRead(path)) file.CopyTo(context.Response.OutputStream);
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
        return origin;
    }

    public SilverlightTests()
    {
        // The log and the out-of-browser cache land under PrinoLin in this folder.
        Environment.SetEnvironmentVariable("XDG_VIDEOS_DIR", Path.Combine(Path.GetTempPath(), "videos-" + Guid.NewGuid()));
        // Reset because one test sets this static flag to true, and it would otherwise carry over
        // into later tests.
        Plugin.UpdateAvailable = false;
        // Console output is captured so tests can read the script calls the page logs; Dispose
        // puts the real writer back.
        Console.SetOut(output);
    }

    public void Dispose() => Console.SetOut(console);

    void Start(bool outOfBrowser, params string[] init)
    {
        ScriptObject.Calls.Clear();
        // Each "Key=Value" is split at the first '=' only, so a Base64 key ending in "==" keeps
        // its padding. A key given twice makes ToDictionary throw.
        app = Plugin.Start<App>(init.Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]), new Uri(Origin + "VideoPlayer.xap"), 800, 600, outOfBrowser);
        // A short run lets the app build its page before RootVisual is read.
        Run(0.2);
        page = (Page)app.RootVisual;
    }

    static void Run(double seconds, Func<bool> until = null) => Plugin.Run(TimeSpan.FromSeconds(seconds), until ?? (() => false));
    T El<T>(string name) => (T)page.FindName(name);
    string Text(string name) => El<TextBlock>(name).Text;
    SmoothStreamingMediaElement Media => El<SmoothStreamingMediaElement>("Media");
    PositionSlider Position => El<PositionSlider>("Position");
    static void Click(string name, Page on) => ((ButtonBase)on.FindName(name)).PerformClick();

    static void Drag(RangeBase slider, double value)
    {
        // The value changes between mouse down and mouse up, as it would in a drag by hand.
        slider.Mouse("Down");
        slider.Value = value;
        slider.Mouse("Up");
    }

    [Fact]
    public void StartupInTheBrowserReadsTheInitParameters()
    {
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // its decimal separator is a comma
        try
        {
            // "1.5" and "0.05" must still read as 1.5 and 0.05 here, so the parameters are parsed
            // independently of the current culture.
            Start(false, "Color=#FF8000", "Locale=fr-CA", "AutoPlay=false", "Preview=true", "EndScreenText=Bye", "Position=100",
                "StartPosition=200", "Duration=1000", "AspectRatio=1.5", "Overscan=0.05", "LargeUI=true", "Image=poster.png");
        }
        finally { CultureInfo.CurrentCulture = culture; }
        Assert.Equal(Color.FromArgb(0xFF, 0xFF, 0x80, 0), ((SolidColorBrush)app.Resources["color"]).Color);
        Assert.Equal(("fr-CA", false, true, "Bye"), (page.Locale, Media.AutoPlay, page.Preview, page.EndScreenText));
        Assert.Equal((100d, 200d, 1000d, 1.5, 0.05, true), (page.MediaPosition, page.StartPosition, page.Duration, page.AspectRatio, page.Overscan, page.LargeUI));
        // A relative Image value is resolved against the origin the package was loaded from.
        Assert.Equal(new Uri(Origin + "poster.png"), ((System.Windows.Media.Imaging.BitmapImage)El<Image>("Image").Source).UriSource);

        // An incomplete colour value is not applied as given; the brush ends up with the colour
        // asserted below.
        Start(false, "Color=#FF80");
        Assert.Equal(Color.FromArgb(0xFF, 0x2A, 0x7F, 0xD4), ((SolidColorBrush)app.Resources["color"]).Color);
    }

    [Fact]
    public void StartupOutOfTheBrowserChecksForAnUpdateReadsItsParametersAndLogsToMyVideos()
    {
        Plugin.UpdateAvailable = true;
        Start(true);
        Run(1);
        // With an update on offer, the update button shows and the media stays stopped.
        Assert.Equal((Visibility.Visible, SmoothStreamingMediaElementState.Stopped), (El<Button>("UpdateAvailable").Visibility, Media.CurrentState));
        Assert.StartsWith("Update Available", Text("StatusText"));
        Plugin.Close();
        // The log is read after the plugin closes. It starts with a Startup line and names the
        // clip that was played.
        string log = File.ReadAllText(Path.Combine(Environment.GetEnvironmentVariable("XDG_VIDEOS_DIR"), "PrinoLin", "log.txt"));
        Assert.StartsWith("Startup\n", log.Replace("\r", ""));
        Assert.Contains("clip.mp4", log);
        Assert.DoesNotContain("Licensed", log);
        // No script calls reach a host page when running out of the browser.
        Assert.Empty(ScriptObject.Calls);
    }

    [Fact]
    public void SavedChoicesAreAppliedAndSaved()
    {
        var settings = IsolatedStorageSettings.ApplicationSettings;
        foreach (var (key, value) in new (string, object)[] { ("Captions", false), ("Mute", true), ("Volume", 0.25) })
            if (settings.Contains(key)) settings[key] = value; else settings.Add(key, value);
        Start(false, "Source=clip.mp4");
        Run(1);
        Assert.Equal((false, Visibility.Collapsed, true, 0.25), (El<ToggleButton>("CaptionsToggle").IsChecked == true, El<Border>("Captions").Visibility, Media.IsMuted, Media.Volume));

        Click("MuteToggle", page);
        Click("CaptionsToggle", page);
        // The volume slider is the second child of the Volume grid.
        Drag((RangeBase)El<Grid>("Volume").Children[1], 0.75);
        // Each change is written back to the settings straight away.
        Assert.Equal((false, true, 0.75), ((bool)settings["Mute"], (bool)settings["Captions"], (double)settings["Volume"]));
        Assert.Equal((0.75, Visibility.Visible), (Media.Volume, El<Border>("Captions").Visibility));
    }

    [Fact]
    public void MediaIsLoadedByItsKind()
    {
        var kinds = new (string source, Func<bool> loaded)[]
        {
            ("video.csm", () => Media.SmoothStreamingSource == new Uri(Origin + "video.csm")),
            ("found.ism", () => Media.SmoothStreamingSource == new Uri(Origin + "video.csm")),
            ("login.ism", () => El<WebBrowser>("WebBrowser").Visibility == Visibility.Visible && El<WebBrowser>("WebBrowser").Source == new Uri(Origin + "video/login.do")),
            ("gone.ism", () => Text("StatusText") == "Video not found" && ScriptObject.Calls.Contains("onSilverlightError")),
            ("missing.ism", () => Text("StatusText") == "Failed to Load Video" && ScriptObject.Calls.Contains("onSilverlightError")),
            ("list.playlist", () => Media.Source == new Uri(Origin + "clip.mp4")),
            ("player.xap", () => Media.Source == new Uri(Origin + "player.wvx")),
        };
        foreach (var (source, loaded) in kinds)
        {
            Start(false, "Source=" + source);
            Run(1);
            Assert.True(loaded(), source);
        }
    }

    [Fact]
    public void OutOfTheBrowserMediaIsDownloadedIntoTheCacheAndFoundThereNextTime()
    {
        string cached = Path.Combine(Environment.GetEnvironmentVariable("XDG_VIDEOS_DIR"), "PrinoLin", "clip.mp4");
        Start(true);
        // The first out-of-browser start finds no cached copy and downloads the clip before
        // playing it.
        Assert.StartsWith("Downloading...", Text("OverlayText"));
        Run(1);
        Assert.Equal(File.ReadAllBytes(Path.Combine(Served, "clip.mp4")), File.ReadAllBytes(cached));
        Assert.Equal(SmoothStreamingMediaElementState.Playing, Media.CurrentState);

        // Backdating the file reveals whether the next start rewrites it.
        File.SetLastWriteTime(cached, new DateTime(2020, 1, 1));
        Start(true);
        // A cached copy plays without any download overlay, and its timestamp stays unchanged.
        Assert.Equal("", Text("OverlayText"));
        Run(1);
        Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTime(cached));
        Assert.Equal(SmoothStreamingMediaElementState.Playing, Media.CurrentState);

        page.LoadMedia("missing.mp4");
        Run(1);
        Assert.Equal("Failed to Load Video", Text("StatusText"));
        // A failed download leaves no partial file in the cache.
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(cached), "missing.mp4")));
    }

    [Fact]
    public void OpenedMediaResumesSetsItsWindowAndCutsAPreview()
    {
        Start(false, "Source=clip.mp4", "StartPosition=500", "Position=700", "Duration=2000");
        // StartPosition 500 and Duration 2000 give a window of 500 to 2500 ms. Position 700 counts
        // from the window start, so playback begins near 1200 ms.
        Assert.Equal((500d, 2500d), (Position.Minimum, Position.Maximum));
        Assert.InRange(Media.Position.TotalMilliseconds, 1200, 1400);
        Assert.Contains("onSilverlightMediaTick", ScriptObject.Calls);

        Start(false, "Source=clip.mp4", "Position=5000", "Preview=true", "AutoPlay=false");
        // In preview the window shrinks to 0 to 1500 ms. A Position of 5000 lies outside it and is
        // dropped, leaving playback at 0.
        Assert.Equal((0d, 1500d, 0d), (Position.Minimum, Position.Maximum, Media.Position.TotalMilliseconds));
        Assert.Equal("Preview: buy the video to watch it all", Text("OverlayText"));
        Assert.Equal(Visibility.Visible, El<Border>("Overlay").Visibility);
        Run(1);
        Assert.Equal(0, Media.Position.TotalMilliseconds);
    }

    [Fact]
    public void CaptionsForThePageLocaleBecomeMarkersAndShowWhenReached()
    {
        // Caption classes are matched by language, so fr-CA picks the fr text, while de-DE matches
        // no class and gets no markers.
        foreach (var (locale, first) in new[] { ("en-US", "Hello & welcome"), ("fr-CA", "Bonjour"), ("de-DE", null) })
        {
            Start(false, "Source=clip.mp4", "Locale=" + locale);
            Run(0.1);
            // Each SYNC entry becomes one marker, so a matched language gives two.
            Assert.Equal(first == null ? 0 : 2, Media.Markers.Count);
            if (first == null) continue;
            // Counting the 0.2 s inside Start and the 0.1 s above, 0.8 s have now passed, beyond
            // the first cue at 500 ms. The next second passes the 1500 ms cue, whose &nbsp; clears
            // the text.
            Run(0.5);
            Assert.Equal((first, 1d), (Text("CaptionText"), El<Border>("Captions").Opacity));
            Run(1);
            Assert.Equal(("", 0d), (Text("CaptionText"), El<Border>("Captions").Opacity));
        }
    }

    [Fact]
    public void TransportControlsMoveWithinTheWindow()
    {
        Start(false, "Source=clip.mp4", "StartPosition=500", "EndScreenText=The End");
        Run(1);
        Click("PlayPauseButton", page);
        Assert.Equal(SmoothStreamingMediaElementState.Paused, Media.CurrentState);
        double at = Media.Position.TotalMilliseconds;
        // Backward steps 1000 ms back but not below the window start: from at it goes to at −
        // 1000, and the next press stops at 500.
        Click("BackwardButton", page);
        Assert.Equal(at - 1000, Media.Position.TotalMilliseconds);
        Click("BackwardButton", page);
        Assert.Equal(500, Media.Position.TotalMilliseconds);
        // Forward adds 1000 ms, so 500 becomes 1500.
        Click("ForwardButton", page);
        Assert.Equal(1500, Media.Position.TotalMilliseconds);
        Assert.Equal("00:00:01 / 00:00:02", Position.Tag);
        Drag(Position, 2500);
        Assert.Equal(2500, Media.Position.TotalMilliseconds);
        Click("PlayPauseButton", page);
        Assert.Equal(SmoothStreamingMediaElementState.Playing, Media.CurrentState);
        Click("StopButton", page);
        // Stop returns to the window start rather than to 0.
        Assert.Equal((500d, SmoothStreamingMediaElementState.Stopped), (Media.Position.TotalMilliseconds, Media.CurrentState));
        Click("PlayPauseButton", page);
        // Runs for up to 5 s, ending early once the page is told the media ended; the end screen
        // then shows EndScreenText.
        Run(5, () => ScriptObject.Calls.Contains("onSilverlightMediaEnded"));
        Assert.Equal(("The End", Visibility.Visible), (Text("EndText"), El<Grid>("EndScreen").Visibility));

        Start(false, "Source=clip.mp4", "Preview=true");
        Run(5, () => ScriptObject.Calls.Contains("onSilverlightMediaEnded"));
        Assert.Equal("The preview has ended", Text("EndText"));
    }

    [Fact]
    public void FullscreenResizeLetterboxAndControlsFollowTheWindow()
    {
        Start(false, "Source=clip.mp4", "AspectRatio=2", "Overscan=0.05");
        var scale = (ScaleTransform)El<Grid>("MediaRoot").RenderTransform;
        Assert.Equal((800d, 2d, 600d), (El<Grid>("LayoutRoot").Width, scale.ScaleX, El<Grid>("MediaContainer").Width));
        // The margins −30 and −15 equal the 0.05 overscan times 600 and times 300.
        Assert.Equal(new Thickness(-30, -15, -30, -15), Media.Margin);
        app.Host.Content.Resize(320, 240);
        // At 320 by 240 the container is 240 × 2 = 480 wide and the scale falls to 1.
        Assert.Equal((1d, 480d), (scale.ScaleX, El<Grid>("MediaContainer").Width));

        Click("FullscreenToggle", page);
        Assert.True(app.Host.Content.IsFullScreen);
        // In fullscreen the overscan margin is dropped and the tooltip offers to exit.
        Assert.Equal((2d, "Exit Fullscreen", new Thickness(0)), (scale.ScaleX, Text("TooltipText"), Media.Margin));
        Click("FullscreenToggle", page);
        Assert.False(app.Host.Content.IsFullScreen);
        Run(3);
        // Left idle for 3 s, the controls hide.
        Assert.Equal(Visibility.Collapsed, El<Grid>("Controls").Visibility);

        El<Grid>("LayoutRoot").Mouse("Move");
        // Moving the mouse brings the controls back at full opacity.
        Assert.Equal((Visibility.Visible, 1d), (El<Grid>("Controls").Visibility, El<Grid>("Controls").Opacity));
        El<ButtonBase>("StopButton").Mouse("Enter", 100, 10);
        Run(1);
        Assert.Equal(("Stop", Visibility.Visible), (Text("TooltipText"), El<Border>("Tooltip").Visibility));
        El<ButtonBase>("StopButton").Mouse("Leave");
        El<ButtonBase>("MuteToggle").Mouse("Enter");
        // Hovering over the mute toggle opens the volume panel.
        Assert.Equal(Visibility.Visible, El<Grid>("Volume").Visibility);
        El<ButtonBase>("MuteToggle").Mouse("Leave");
        Run(2);
        // After the mouse leaves, the tooltip and the volume panel are both hidden again within 2
        // s.
        Assert.Equal((Visibility.Collapsed, Visibility.Collapsed), (El<Border>("Tooltip").Visibility, El<Grid>("Volume").Visibility));
    }

    [Fact]
    public void FailuresAreShownAndReportedToThePage()
    {
        // Each source fails in its own way: a text file as media, a protected manifest, a missing
        // manifest and plain text as a manifest.
        foreach (var (source, status, type) in new[] { ("text.mp4", "Media Failed", "MediaFailed"), ("locked.csm", "DRM Licensing Failed", "MediaFailed"),
            ("missing.csm", "Smooth Streaming Failed", "SmoothStreamingError"), ("text.csm", "Smooth Streaming Failed", "SmoothStreamingError") })
        {
            // The output is cleared so each pass checks only its own error report.
            output.GetStringBuilder().Clear();
            Start(false, "Source=" + source);
            Run(1);
            Assert.Equal(status, Text("StatusText"));
            Assert.Contains("onSilverlightError(", output.ToString());
            Assert.Contains("errorType: " + type, output.ToString());
        }
    }

    [Fact]
    public void BufferingIsShownAndAStallStepsTheBitrateDown()
    {
        Start(false, "Source=clip.mp4", "Position=1000");
        Run(1);
        Media.Buffer(0.3);
        Assert.Equal("Buffering 30%", Text("StatusText"));
        double at = Media.Position.TotalMilliseconds;
        // After 5.1 s of buffering, the source is reloaded at the next lower bitrate, 750000 here
        // and 500000 after a second stall. The position is kept within 100 ms and the slider
        // minimum becomes 0.
        Run(5.1);
        Assert.Equal(new Uri(Origin + "clip.mp4?WMBitrate=750000"), Media.Source);
        Assert.InRange(Media.Position.TotalMilliseconds, at, at + 100);
        Assert.Equal(0, Position.Minimum);
        Media.Buffer(0.2);
        Run(5.1);
        Assert.Equal(new Uri(Origin + "clip.mp4?WMBitrate=500000"), Media.Source);
    }

    [Fact]
    public void ManifestReadyCapsTheBitratesAndSetsTheAspectRatio()
    {
        foreach (var (outOfBrowser, preview, video, audio) in new[] { (false, "false", "1500000 800000", "64000 32000"), (false, "true", "800000", "64000 32000"), (true, "false", "1500000 800000", "64000") })
        {
            Start(outOfBrowser, "Preview=" + preview);
            page.LoadMedia("video.csm");
            Run(0.5);
            var streams = Media.ManifestInfo.Segments[0].AvailableStreams;
            Assert.Equal((video, audio), (string.Join(" ", streams[0].SelectedTracks.Select(t => t.Bitrate)), string.Join(" ", streams[1].SelectedTracks.Select(t => t.Bitrate))));
            // The aspect ratio is taken from the manifest: 160 over 90.
            Assert.Equal(160d / 90, page.AspectRatio);
        }
        page.LoadMedia("high.csm");
        Run(0.5);
        // With every video bitrate above the caps no video track is selected, yet the media still
        // plays.
        Assert.Equal((0, SmoothStreamingMediaElementState.Playing), (Media.ManifestInfo.Segments[0].AvailableStreams[0].SelectedTracks.Count, Media.CurrentState));
    }

    [Fact]
    public void LicencesAreAskedForUpFrontOrOnTheMediaAndInstallActsOnTheApplication()
    {
        Start(false, "Download=true", "Key=" + Convert.ToBase64String(Guid.NewGuid().ToByteArray()));
        // With Download and a random Key set, the up-front licence request fails.
        Assert.Equal("Failed to Acquire License", Text("StatusText"));

        Start(false, "Preview=true");
        // A preview points licence requests at the preview query on the licence server.
        Assert.Equal(new Uri("https://127.0.0.1/videoLicense.do?playready=true&preview=true"), Media.LicenseAcquirer.LicenseServerUriOverride);

        Start(false, "Download=true");
        // Download without a key asks for the player to be installed first. The Install click
        // installs it and hides the button.
        Assert.Equal(("Click to Install Player and Download Video", Visibility.Visible), (Text("StatusText"), El<Button>("Install").Visibility));
        Click("Install", page);
        Assert.Equal((InstallState.Installed, "Player Installed", Visibility.Collapsed), (app.InstallState, Text("StatusText"), El<Button>("Install").Visibility));

        bool exited = false;
        app.Exit += (s, e) => exited = true;
        Click("UpdateAvailable", page);
        Assert.True(exited);
    }

    [Fact]
    public void DebugLogsGoToTheConsoleEscapedAndUnhandledErrorsAreReported()
    {
        Start(false, "Debug=true", "Source=a\"b\\c.mp4");
        // Logged text is escaped for the page script: the quote becomes an apostrophe and the
        // backslash is doubled.
        Assert.Contains("page: console.log(\"a'b\\\\c.mp4\");", output.ToString());

        Start(false, "Debug=true", "Position=soon");
        // An unparsable Position is caught, and its message is logged inside a console group.
        Assert.Contains("page: console.group();\npage: console.log(\"Input string was not in a correct format.\");", output.ToString().Replace("\r", ""));
        Assert.Contains("page: console.groupEnd();", output.ToString());
    }
}

public class LauncherTests
{
    static (int code, string error) Launch(string videos, params string[] args)
    {
        string launcher = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VideoPlayer.Desktop.exe");
        var start = new System.Diagnostics.ProcessStartInfo("mono", "\"" + launcher + "\" " + string.Join(" ", args))
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true };
        start.EnvironmentVariables["XDG_VIDEOS_DIR"] = videos;
        using (var run = System.Diagnostics.Process.Start(start))
        {
            // Standard error is read to the end before waiting, so a full pipe cannot stall the
            // launcher while the test waits for it to exit.
            string error = run.StandardError.ReadToEnd();
            run.WaitForExit();
            return (run.ExitCode, error);
        }
    }

    [Fact]
    public void TheLauncherStartsThePackagedPlayerOutOfTheBrowserAndEndsWithItsCode()
    {
        string videos = Path.Combine(Path.GetTempPath(), "videos-" + Guid.NewGuid());
        string origin = SilverlightTests.Origin;
        // The first launch downloads the clip into the given videos folder and exits with 0 and an
        // empty standard error.
        Assert.Equal((0, ""), Launch(videos, origin + "VideoPlayer.xap"));
        string cached = Path.Combine(videos, "PrinoLin", "clip.mp4");
        File.SetLastWriteTime(cached, new DateTime(2020, 1, 1));
        Assert.Equal(0, Launch(videos, origin + "VideoPlayer.xap").code);
        // The second launch plays the cached copy without rewriting it, and each launch logs one
        // Startup and one Playing line.
        Assert.Equal(new DateTime(2020, 1, 1), File.GetLastWriteTime(cached));
        string log = File.ReadAllText(Path.Combine(videos, "PrinoLin", "log.txt"));
        Assert.Equal(2, log.Split('\n').Count(l => l.StartsWith("Startup")));
        Assert.Equal(2, log.Split('\n').Count(l => l.StartsWith("Playing")));

        var failed = Launch(videos);
        // Without an argument the launcher fails with an IndexOutOfRangeException. The expected
        // code, -1 & 255, is 255, the low byte of -1, as the exit code is read back.
        Assert.Equal(-1 & 255, failed.code);
        Assert.Contains("IndexOutOfRangeException", failed.error);
    }
}
