// A few calls of the CustomControls library on the Android stand-in, printing what they give.
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Widget;
using CustomControls.AldevanDialogs;
using CustomControls.AldevanLib;

static class Program
{
    static void Main(string[] args)
    {
        var activity = new Activity();
        Java.IO.File folder = AldevanFile.GetTempFolder(activity, "notes");
        Java.IO.File file = AldevanFile.GetFileInFolder(folder, "note.txt");
        // With no argument a two-line default text is written and then read back.
        AldevanFile.WriteTextToFile(file, args.Length > 0 ? args[0] : "first line\nsecond line");
        Console.WriteLine("file: " + file.AbsolutePath);
        Console.Write("text: " + AldevanFile.GetTextFromFile(file));
        Console.WriteLine("extension: " + AldevanFile.GetFileExtension(file.Name));

        AldevanDialogs.ShowSaveFileDialog(activity, "Save", "Name the file", new[] { ".txt", ".mp4" },
            (s, name) => Console.WriteLine("save as: " + name), (s, name) => Console.WriteLine("cancelled"));
        // Last throws unless ShowSaveFileDialog has left an AlertDialog showing. Showing skips
        // dismissed dialogs, so this picks the newest one still open.
        AlertDialog dialog = Device.Showing.Last();
        // The casts expect the dialog's view to be a LinearLayout whose first child is the name
        // field and whose second is the type spinner. Any other layout throws here.
        var form = (LinearLayout)dialog.View;
        ((EditText)form.Children[0]).Text = "my clip #1";
        ((Spinner)form.Children[1]).SetSelection(1);
        Console.WriteLine("typed \"my clip #1\", the field holds: " + ((EditText)form.Children[0]).Text);
        // Positive is -1. Clicking it runs the save handler with the dialog and then dismisses the
        // dialog.
        dialog.GetButton((int)DialogButtonType.Positive).PerformClick();

        AldevanFile.PickVideoFromDevice(activity);
        // An intent that no activity's filter accepts is kept in Outside instead of being started,
        // so the pick is read back from there.
        Device.Request pick = Device.Outside.Last();
        Console.WriteLine("picker asked: " + pick.Intent.Action + " " + pick.Intent.Type + " code " + pick.RequestCode);
    }
}
