// Does the browser's part for the Silverlight player: hosts App with the init parameters given as
// key=value arguments, the XAP's address (--xap) on a server of this machine and a window size
// (--size), runs it until the media ends or the time limit (--seconds) passes, and prints what the
// page is told and the status, overlay, caption and end texts as they change.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;

static class Program
{
    static readonly Dictionary<string, string> shown = new Dictionary<string, string>();

    static void Report(FrameworkElement page)
    {
        foreach (var name in new[] { "StatusText", "OverlayText", "CaptionText", "EndText" })
        {
            string text = ((TextBlock)page.FindName(name)).Text;
            if (name == "CaptionText" && ((UIElement)page.FindName("Captions")).Visibility != Visibility.Visible) text += " (captions off)";
            if (shown.TryGetValue(name, out string was) && was == text) continue;
            shown[name] = text;
            Console.WriteLine(name + ": " + text);
        }
    }

    static void Main(string[] args)
    {
        var options = args.Where(a => a.StartsWith("--")).Select(a => a.Substring(2).Split(new[] { '=' }, 2)).ToDictionary(o => o[0], o => o[1]);
        var init = args.Where(a => !a.StartsWith("--")).Select(a => a.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]);
        string xap = options.TryGetValue("xap", out string x) ? x : "http://localhost:8000/VideoPlayer.xap";
        double[] size = (options.TryGetValue("size", out string s) ? s : "640x360").Split('x').Select(double.Parse).ToArray();
        double seconds = options.TryGetValue("seconds", out string t) ? double.Parse(t) : 30;

        var app = Plugin.Start<VideoPlayer.App>(init, new Uri(xap), size[0], size[1], false);
        Plugin.Run(TimeSpan.FromSeconds(seconds), () =>
        {
            if (app.RootVisual is FrameworkElement page) Report(page);
            return ScriptObject.Calls.Contains("onSilverlightMediaEnded");
        });
        Plugin.Close();
    }
}
