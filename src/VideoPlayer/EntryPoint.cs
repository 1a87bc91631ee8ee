using System;
using System.IO.Packaging;
using System.Threading;
using System.Windows;
using Microsoft.Web.Media.SmoothStreaming;

namespace VIDEOPLAYER {
    /// <summary>
    /// The packaged entry point that BootLoader starts: it runs the player out of browser, as
    /// Silverlight's out-of-browser launcher does. The first argument is the player's origin, the
    /// address it was installed from. It runs until the media ends or the window is closed (its
    /// standard input ends).
    /// </summary>
    public static class EntryPoint {
        public static int Main(Package package, string[] args) {
            try {
                bool closed = false, played = false, ended = false;
                new Thread(() => { while (Console.In.ReadLine() != null) { } closed = true; }) { IsBackground = true }.Start();
                Application app = Plugin.Start<VideoPlayer.App>(null, new Uri(args[0]), 800, 600, true);
                while (!closed && !ended) {
                    Plugin.Run(TimeSpan.FromDays(1), () => {
                        var media = (app.RootVisual as FrameworkElement)?.FindName("Media") as SmoothStreamingMediaElement;
                        played |= media != null && media.CurrentState == SmoothStreamingMediaElementState.Playing;
                        ended = played && media.CurrentState == SmoothStreamingMediaElementState.Stopped;
                        return closed || ended;
                    });
                    Thread.Sleep(50);
                }
                Plugin.Close();
                return 0;
            } catch (Exception e) {
                Console.Error.WriteLine(e);
                return -1;
            }
        }
    }
}
