/*
 * Exercises the dialog and file helpers against a bare activity. Dialogs are found as the last one
 * showing and are driven by clicking their buttons. Pickers are checked through the last request
 * sent outside the app and answered through Device.Answer. File helpers work under a storage root
 * made fresh for each test, and content lookups are faked by registering rows for content URIs
 * before the helpers query them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Widget;
using CustomControls.AldevanDialogs;
using CustomControls.AldevanLib;
using Xunit;
using JFile = Java.IO.File;
using AUri = Android.Net.Uri;

public class CustomControlsTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own activity and, through
    /// the constructor, its own storage root.
    /// </summary>
    readonly Activity activity = new Activity();

    public CustomControlsTests()
    {
        // A unique folder per test keeps files written by one test away from the next, and the app
        // and external folders are built under it.
        Device.StorageRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sdcard-" + Guid.NewGuid());
    }

    static AlertDialog Shown() => Device.Showing.Last();
    static void Click(AlertDialog dialog, DialogButtonType which) => dialog.GetButton((int)which).PerformClick();

    [Fact]
    public void TextInputDialogHandsOnTheTypedText()
    {
        var got = new List<string>();
        // Three passes. Typed text with OK reaches the done handler unchanged. Empty text with OK
        // reaches it as null. Negative hands the typed text to the cancel handler.
        foreach (var (typed, button) in new[] { ("clip", DialogButtonType.Positive), ("", DialogButtonType.Positive), ("half", DialogButtonType.Negative) })
        {
            AldevanDialogs.ShowTextInputDialog(activity, "Name", "Type", (s, t) => got.Add("done:" + (t ?? "null")), (s, t) => got.Add("cancel:" + t));
            var dialog = Shown();
            ((EditText)dialog.View).Text = typed;
            Click(dialog, button);
            // Whichever button is pressed, its dialog is closed afterwards.
            Assert.False(dialog.IsShowing);
        }
        Assert.Equal(new[] { "done:clip", "done:null", "cancel:half" }, got);
    }

    [Fact]
    public void OverrideQuestionAnswersYesAndNo()
    {
        var got = new List<bool>();
        AldevanDialogs.AreYouSureToOverride(activity, (s, b) => got.Add(b));
        Click(Shown(), DialogButtonType.Positive);
        AldevanDialogs.AreYouSureToOverride(activity, (s, b) => got.Add(b));
        Click(Shown(), DialogButtonType.Negative);
        Assert.Equal(new[] { true, false }, got);
    }

    [Fact]
    public void LoadingDialogComesBackShownAndHides()
    {
        // This dialog is handed back already showing, so it is up to the caller to hide it.
        AlertDialog dialog = AldevanDialogs.LoadingDialog(activity, "Loading", "Wait");
        Assert.True(dialog.IsShowing);
        Assert.Equal("Loading", dialog.Title);
        dialog.Hide();
        Assert.False(dialog.IsShowing);
    }

    [Fact]
    public void SaveFileDialogKeepsLettersAndDigitsAndAddsTheExtension()
    {
        var got = new List<string>();
        // Pass 0 saves a name full of separators, pass 1 a name with nothing usable in it, and
        // pass 2 cancels.
        for (int i = 0; i < 3; i++)
        {
            AldevanDialogs.ShowSaveFileDialog(activity, "Save", "Name", new[] { ".txt", ".mp4" }, (s, t) => got.Add(t ?? "null"), (s, t) => got.Add("cancel:" + t));
            var form = (LinearLayout)Shown().View;
            var name = (EditText)form.Children[0];
            // "my clip/../1" loses its space, slashes and dots to become "myclip1", and the
            // extension chosen below is appended to give "myclip1.mp4". "./" leaves nothing, so
            // the done handler gets null.
            name.Text = i == 1 ? "./" : "my clip/../1";
            ((Spinner)form.Children[1]).SetSelection(1);
            Click(Shown(), i == 2 ? DialogButtonType.Negative : DialogButtonType.Positive);
        }
        Assert.Equal(new[] { "myclip1.mp4", "null", "cancel:" }, got);
    }

    [Fact]
    public void OptionsDialogHidesThenRunsTheClickedOption()
    {
        var got = new List<string>();
        // Assigned only after the dialog is shown; the Delete handler reads it later through the
        // closure.
        AlertDialog dialog = null;
        AldevanDialogs.ShowOptionsDialog(activity, "Options", new[]
        {
            new AldevanDialogs.OptionHandler("Play", (s, o) => got.Add("Play")),
            new AldevanDialogs.OptionHandler("Delete", (s, o) => got.Add("Delete, shown: " + dialog.IsShowing)),
        });
        dialog = Shown();
        // The option buttons sit in a linear layout inside the scroll view, one per handler and in
        // the order given.
        var buttons = ((LinearLayout)((ScrollView)dialog.View).Children[0]).Children.Cast<Button>().ToList();
        Assert.Equal(new[] { "Play", "Delete" }, buttons.Select(b => b.Text));
        buttons[1].PerformClick();
        // The handler saw the dialog already hidden, so the dialog is closed before the clicked
        // option runs, and only that option's handler runs.
        Assert.Equal(new[] { "Delete, shown: False" }, got);
    }

    [Fact]
    public void InfoDialogShowsItsTextAndOkayHides()
    {
        AldevanDialogs.ShowInfoDialog(activity, "About", "Version 1");
        var dialog = Shown();
        // The layout holds the message text first and the Okay button second.
        var layout = (LinearLayout)((ScrollView)dialog.View).Children[0];
        Assert.Equal("Version 1", ((TextView)layout.Children[0]).Text);
        ((Button)layout.Children[1]).PerformClick();
        Assert.False(dialog.IsShowing);
    }

    /// <summary>
    /// Records each result as "code result uri", so the test can tell which receiver got which
    /// answer and in what order.
    /// </summary>
    class PickingFragment : Fragment
    {
        public readonly List<string> Results = new List<string>();
        public override void OnActivityResult(int requestCode, Result resultCode, Intent data) => Results.Add(requestCode + " " + resultCode + " " + data.Data);
    }

    class PickingActivity : Activity
    {
        public readonly List<string> Results = new List<string>();
        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data) => Results.Add(requestCode + " " + resultCode + " " + data.Data);
    }

    [Fact]
    public void PickersAskForTheirTypeAndTheAnswerComesBackToTheCaller()
    {
        var fragment = new PickingFragment();
        var caller = new PickingActivity();
        // Each pick names the MIME type and request code its request must carry; five go through
        // the fragment and two through the activity.
        var picks = new (Action pick, string type, int code)[]
        {
            (() => AldevanFile.PickPDFFileFromDevice(fragment), "application/pdf", AldevanFile.PICK_PDF),
            (() => AldevanFile.PickFileFromDevice(fragment, "video", "mp4"), "video/mp4", AldevanFile.PICK_FILE),
            (() => AldevanFile.PickVideoFromDevice(fragment), "video/*", AldevanFile.PICK_VIDEO),
            (() => AldevanFile.PickImageFromDevice(fragment), "image/*", AldevanFile.PICK_PHOTO),
            (() => AldevanFile.PickTextFileFromDevice(fragment), "text/*", AldevanFile.PICK_TEXT),
            (() => AldevanFile.PickVideoFromDevice(caller), "video/*", AldevanFile.PICK_VIDEO),
            (() => AldevanFile.PickImageFromDevice(caller), "image/*", AldevanFile.PICK_PHOTO),
        };
        foreach (var (pick, type, code) in picks)
        {
            pick();
            var request = Device.Outside.Last();
            Assert.Equal((Intent.ActionGetContent, type, code), (request.Intent.Action, request.Intent.Type, request.RequestCode));
            // The answer's URI ends in the request code, so each recorded result can be matched to
            // the pick that caused it.
            Device.Answer(Result.Ok, new Intent(Intent.ActionView, AUri.Parse("file:///sdcard/" + code)));
        }
        // Answers come back to the object that made the request, one per pick and in pick order.
        // The activity's list holds only its own two.
        Assert.Equal(new[] { "5 Ok file:///sdcard/5", "4 Ok file:///sdcard/4", "6 Ok file:///sdcard/6", "3 Ok file:///sdcard/3", "2 Ok file:///sdcard/2" }, fragment.Results);
        Assert.Equal(new[] { "6 Ok file:///sdcard/6", "3 Ok file:///sdcard/3" }, caller.Results);
    }

    [Fact]
    public void TextFilesAreReplacedAndReadBackLineByLine()
    {
        JFile file = AldevanFile.GetFileInFolder(AldevanFile.GetAppFolder(activity), "a.txt");
        // The second, shorter write must replace the first completely, leaving no tail of the
        // longer text behind.
        AldevanFile.WriteTextToFile(file, "a much longer first text");
        AldevanFile.WriteTextToFile(file, "a\nb");
        // Reading back ends every line with a newline, the last one included.
        Assert.Equal("a\nb\n", AldevanFile.GetTextFromFile(file));
    }

    [Fact]
    public void FoldersAndFilesAreMadeFoundCopiedAndDeleted()
    {
        JFile app = AldevanFile.GetAppFolder(activity);
        Assert.Equal(Device.StorageRoot + "/Android/data/" + Device.PackageName + "/files", app.AbsolutePath);
        JFile temp = AldevanFile.GetTempFolder(activity, "tmp");
        Assert.True(temp.IsDirectory);
        // The sub folder does not exist yet; GetFileInFolder creates it along with an empty file
        // inside it.
        JFile inTemp = AldevanFile.GetFileInFolder(new JFile(temp, "sub"), "x.mp4");
        Assert.True(inTemp.Exists());
        // Recreating the temp folder hands it back emptied, so the sub folder and file made above
        // are gone.
        Assert.Empty(AldevanFile.RecreateTempFolder(activity, "tmp").ListFiles());

        Assert.Equal(Device.StorageRoot, AldevanFile.GetExternalStorageFolder().AbsolutePath);
        JFile movies = AldevanFile.GetFolderInExternalStorageFolder("Movies");
        Assert.True(movies.IsDirectory);
        JFile source = AldevanFile.GetFileInFolder(movies, "a.mp4");
        // FileMode.Open succeeds here only because GetFileInFolder already created the file.
        using (var s = AldevanFile.GetFileStream(source, System.IO.FileMode.Open, System.IO.FileAccess.Write))
            s.Write(new byte[100000], 0, 100000);
        JFile copy = AldevanFile.GetFileInFolder(movies, "b.mp4");
        AldevanFile.CopyFile(source, copy);
        Assert.Equal(100000, new System.IO.FileInfo(copy.AbsolutePath).Length);
        // Writes to /dev/full fail for lack of space, and the test expects that failure to surface
        // from CopyFile as an IOException.
        Assert.ThrowsAny<System.IO.IOException>(() => AldevanFile.CopyFile(source, new JFile("/dev/full")));
        // The extension keeps its leading dot, and a name without one gives an empty string.
        Assert.Equal((".mp4", ""), (AldevanFile.GetFileExtension(copy.Name), AldevanFile.GetFileExtension("clip")));

        AldevanFile.DeleteFileInFolder(movies, "a.mp4");
        Assert.False(source.Exists());
        // The nested folders and file leave the movies folder non-empty, yet DeleteFileAndFolder
        // still removes all of it.
        AldevanFile.GetFileInFolder(new JFile(movies, "deep/er"), "c.mp4");
        AldevanFile.DeleteFileAndFolder(movies);
        Assert.False(movies.Exists());
    }

    [Fact]
    public void LaunchFileAsksTheDeviceToViewIt()
    {
        AldevanFile.LaunchFile(activity, "/sdcard/a.mp4");
        var request = Device.Outside.Last();
        Assert.Equal((Intent.ActionView, "file:///sdcard/a.mp4"), (request.Intent.Action, request.Intent.Data.ToString()));
    }

    [Fact]
    public void BitmapsAreDecodedAndReleased()
    {
        string path = System.IO.Path.Combine(AldevanFile.GetAppFolder(activity).AbsolutePath, "p.png");
        // A 3 by 2 PNG gives a size that each decoding path below must reproduce.
        using (var image = new System.Drawing.Bitmap(3, 2)) image.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        // This row ties the content URI to the PNG's path through the _data column, so the
        // intent-based decode can reach the same file.
        ContentResolverRow("content://media/external/images/media/1", ("_data", path));
        var bitmaps = new[]
        {
            AldevanFile.GetBitmapFromFile(path),
            AldevanFile.GetBitmapFromFile(new JFile(path)),
            AldevanFile.GetBitmapFromIntent(activity, new Intent(Intent.ActionView, AUri.Parse("content://media/external/images/media/1"))),
        };
        Assert.All(bitmaps, b => Assert.Equal((3, 2), (b.Width, b.Height)));
        var bitmap = bitmaps[0];
        // Releasing clears the caller's reference and recycles the bitmap. The array still holds
        // the same object, so its recycled flag can be checked.
        AldevanFile.ReleaseBitmapMemory(ref bitmap);
        Assert.Null(bitmap);
        Assert.True(bitmaps[0].IsRecycled);
    }

    /// <summary>
    /// Each call registers one row; a column named twice in it would make ToDictionary throw.
    /// </summary>
    static void ContentResolverRow(string uri, params (string column, string value)[] row) =>
        ContentResolver.Register(uri, row.ToDictionary(c => c.column, c => c.value));

    [Fact]
    public void NamesAndPathsComeFromIntentsAndUris()
    {
        ContentResolverRow("content://media/external/video/media/7", ("_display_name", "picked.mp4"), ("_data", "/sdcard/DCIM/picked.mp4"));
        ContentResolverRow("content://downloads/public_downloads/12", ("_data", "/sdcard/Download/d.mp4"));
        // Two rows share this URI and differ only by _id, so a lookup must pick the row whose _id
        // matches the document id. For example, image:3 gives i.png, not other.png.
        ContentResolverRow("content://media/external/images/media", ("_id", "3"), ("_data", "/sdcard/i.png"));
        ContentResolverRow("content://media/external/images/media", ("_id", "4"), ("_data", "/sdcard/other.png"));
        ContentResolverRow("content://media/external/video/media", ("_id", "5"), ("_data", "/sdcard/v.mp4"));
        ContentResolverRow("content://media/external/audio/media", ("_id", "6"), ("_data", "/sdcard/a.mp3"));
        Intent Of(string uri) => new Intent(Intent.ActionView, AUri.Parse(uri));

        Assert.Equal("picked.mp4", AldevanFile.GetFilenameFromIntent(activity, Of("content://media/external/video/media/7")));
        Assert.Equal("clip.mp4", AldevanFile.GetFilenameFromIntent(activity, Of("file:///sdcard/Movies/clip.mp4")));
        Assert.Equal("/sdcard/DCIM/picked.mp4", AldevanFile.GetFileFromIntent(activity, Of("content://media/external/video/media/7")).AbsolutePath);
        Assert.Null(AldevanFile.GetFileFromIntent(activity, Of("content://com.android.externalstorage.documents/document/1234-5678%3AMovies%2Fa.mp4")));

        string PathOf(string uri) => AldevanFile.GetFilePathFromURI(activity, AUri.Parse(uri));
        // "primary:Movies/a.mp4" is resolved against the storage root.
        Assert.Equal(Device.StorageRoot + "/Movies/a.mp4", PathOf("content://com.android.externalstorage.documents/document/primary%3AMovies%2Fa.mp4"));
        // A numeric download id is looked up in the public_downloads row with that id.
        Assert.Equal("/sdcard/Download/d.mp4", PathOf("content://com.android.providers.downloads.documents/document/12"));
        // A raw: id already holds the path and is returned URL-decoded.
        Assert.Equal("/sdcard/Download/r.mp4", PathOf("content://com.android.providers.downloads.documents/document/raw%3A%2Fsdcard%2FDownload%2Fr.mp4"));
        // Download ids with msf: and media documents of type document both give null.
        Assert.Null(PathOf("content://com.android.providers.downloads.documents/document/msf%3A5"));
        Assert.Null(PathOf("content://com.android.providers.media.documents/document/document%3A9"));
        Assert.Equal("/sdcard/i.png", PathOf("content://com.android.providers.media.documents/document/image%3A3"));
        Assert.Equal("/sdcard/v.mp4", PathOf("content://com.android.providers.media.documents/document/video%3A5"));
        Assert.Equal("/sdcard/a.mp3", PathOf("content://com.android.providers.media.documents/document/audio%3A6"));
        // A plain content URI is read through the _data column of its own row.
        Assert.Equal("/sdcard/DCIM/picked.mp4", PathOf("content://media/external/video/media/7"));
        Assert.Equal("/sdcard/Movies/clip.mp4", PathOf("file:///sdcard/Movies/clip.mp4"));
    }
}
