/*
 * Drives the video player app through the Device harness. Each test either launches the app and
 * taps its open button, or sends a view intent. It then answers the outgoing pick request and
 * checks which activity ends on top and what its video view reports. Device.Answer replies to the
 * pick that was started last. A Device.Run is needed after a start before the player reports a
 * duration or a position.
 */
using System.Linq;
using Android.App;
using Android.Content;
using Android.Widget;
using CustomControls.AldevanLib;
using VelnoTor;
using VelnoTor.AldevanActivity;
using Xunit;

public class AndroidAppTests
{
    static readonly string Clip = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "data", "clip.mp4");
    static Android.Net.Uri UriOf(string path) => Android.Net.Uri.FromFile(new Java.IO.File(path));

    /// <summary>
    /// Returns the main activity after its open button has been clicked, which leaves a pick
    /// request pending for Device.Answer.
    /// </summary>
    static Activity LaunchAndTapOpen()
    {
        Activity main = Device.Launch(typeof(VideoPlayer.MainActivity).Assembly);
        ((ImageButton)main.FindViewById(Resource.Id.VideoPlayer_Open_B)).PerformClick();
        return main;
    }

    /// <summary>
    /// Looks the view up in whichever activity is on top at call time, so after a rotation it finds
    /// the newly built view rather than the old one.
    /// </summary>
    static VideoView Player() => (VideoView)Device.Top.FindViewById(Resource.Id.NVPF_Player_VV);

    [Fact]
    public void OpenStartsTheVideoPicker()
    {
        LaunchAndTapOpen();
        var pick = Device.Outside.Last();
        Assert.Equal((Intent.ActionGetContent, "video/*", AldevanFile.PICK_VIDEO), (pick.Intent.Action, pick.Intent.Type, pick.RequestCode));
    }

    [Fact]
    public void PickedVideoOpensThePlayerAndCancelOpensNothing()
    {
        Activity main = LaunchAndTapOpen();
        Device.Answer(Result.Canceled, null);
        Assert.Same(main, Device.Top);

        ((ImageButton)main.FindViewById(Resource.Id.VideoPlayer_Open_B)).PerformClick();
        Device.Answer(Result.Ok, new Intent(Intent.ActionGetContent, UriOf(Clip)));
        Assert.IsType<AldevanVideoPlayerActivity>(Device.Top);
        Assert.Equal(UriOf(Clip).ToString(), Device.Top.Intent.GetParcelableExtra(AldevanVideoPlayerActivity.VIDEO_URI).ToString());
    }

    [Fact]
    public void PlayerPlaysFromItsExtraOrAViewIntentWhilePreparingShows()
    {
        string text = System.IO.Path.GetTempFileName();
        // The clip reports 3000 ms, while a temporary text file, which cannot be played, reports
        // -1. Both still close the preparing dialog once Device.Run has gone through.
        foreach (var (path, duration) in new[] { (Clip, 3000), (text, -1) })
        {
            Device.Start(new Intent(Intent.ActionView, UriOf(path)).SetType("video/*"), null, -1);
            Assert.IsType<AldevanVideoPlayerActivity>(Device.Top);
            AlertDialog preparing = Device.Showing.Last();
            Assert.Equal("Preparing Video", preparing.Title);
            Device.Run();
            Assert.False(preparing.IsShowing);
            Assert.Equal(duration, Player().Duration);
        }
        LaunchAndTapOpen();
        Device.Answer(Result.Ok, new Intent(Intent.ActionGetContent, UriOf(Clip)));
        Device.Run();
        Device.Advance(500);
        Assert.Equal(500, Player().CurrentPosition);
    }

    [Fact]
    public void TurningThePhoneKeepsThePosition()
    {
        Device.Start(new Intent(Intent.ActionView, UriOf(Clip)).SetType("video/*"), null, -1);
        Device.Run();
        Device.Advance(1300);
        VideoView before = Player();
        // Rotation stops the old view and builds a new one, which resumes at the 1300 ms reached
        // before.
        Device.Rotate();
        Assert.False(before.IsPlaying);
        Device.Run();
        Assert.NotSame(before, Player());
        Assert.Equal(1300, Player().CurrentPosition);
    }
}
