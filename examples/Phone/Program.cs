// Does the phone's part for the Android app: launches it, taps Open, answers the system picker
// with the video given as the argument (cancels the pick without one), lets the player play,
// turns the phone once, then opens the video as another app would.
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Widget;
using VelnoTor;

static class Program
{
    static void Show(string step)
    {
        Console.WriteLine("== " + step + ": screen " + Device.Top.GetType().Name
            + string.Concat(Device.Showing.Select(d => ", dialog \"" + d.Title + "\""))
            + (Device.Top.FindViewById(Resource.Id.NVPF_Player_VV) is VideoView v ? ", position " + v.CurrentPosition + " of " + v.Duration + " ms" : ""));
    }

    static int Main(string[] args)
    {
        Device.Launch(typeof(VideoPlayer.MainActivity).Assembly);
        Show("launched");
        Device.Top.FindViewById(Resource.Id.VideoPlayer_Open_B).PerformClick();
        var pick = Device.Outside.Last();
        Console.WriteLine("== picker asked: " + pick.Intent.Action + " " + pick.Intent.Type + " code " + pick.RequestCode);
        if (args.Length == 0)
        {
            Device.Answer(Result.Canceled, null);
            Show("pick cancelled");
            return 0;
        }
        var video = Android.Net.Uri.FromFile(new Java.IO.File(System.IO.Path.GetFullPath(args[0])));
        Device.Answer(Result.Ok, new Intent(Intent.ActionGetContent, video));
        Show("picked " + video);
        Device.Run();
        Show("prepared");
        Device.Advance(1200);
        Show("played 1200 ms");
        Device.Rotate();
        Show("turned");
        Device.Run();
        Show("prepared again");
        Device.Start(new Intent(Intent.ActionView, video).SetType("video/*"), null, -1);
        Show("viewed from another app");
        Device.Run();
        Show("prepared");
        return 0;
    }
}
