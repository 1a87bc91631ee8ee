// Stand-in for Android's views and widgets of Xamarin's Mono.Android: layouts inflated from the
// app's own layout files by the ids in its Resource.Designer.cs, views that can be clicked,
// EditText applying its input filters, VideoView/MediaController opening a video with Debian's
// mediainfo and keeping a playing position.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.Text;

namespace Android.Views
{
    public enum GravityFlags { Right = 5 }
    public enum WindowFeatures { NoTitle = 1 }

    public class View : Java.Lang.Object
    {
        public View(Context context) { Context = context; }
        public Context Context { get; }
        public int Id { get; set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public Color Background { get; private set; }
        public event EventHandler Click;

        public bool PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
            return Click != null;
        }

        public void SetBackgroundColor(Color color) => Background = color;
        /// <summary>
        /// All four values are ignored in this stub, while Android keeps the padding on the view
        /// and uses it in layout.
        /// </summary>
        public void SetPadding(int left, int top, int right, int bottom) { }
        public virtual View FindViewById(int id) => Id == id ? this : null;
    }

    public class ViewGroup : View
    {
        public ViewGroup(Context context) : base(context) { }
        /// <summary>Host side: the views this one holds.</summary>
        public List<View> Children { get; } = new List<View>();
        /// <summary>
        /// The child is added without checking whether it already has a parent, unlike Android,
        /// which throws when it does.
        /// </summary>
        public void AddView(View child) => Children.Add(child);
        public override View FindViewById(int id) => base.FindViewById(id) ?? Children.Select(c => c.FindViewById(id)).FirstOrDefault(v => v != null);

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;
            public LayoutParams(int width, int height) { Width = width; Height = height; }
            public int Width { get; set; }
            public int Height { get; set; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height) { }
            public int BottomMargin { get; set; }
        }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        const string AndroidNs = "{http://schemas.android.com/apk/res/android}";
        readonly Context context;
        LayoutInflater(Context context) { this.context = context; }

        public static LayoutInflater From(Context context) => new LayoutInflater(context);

        /// <summary>Reads the layout file that the app's Resource.Layout names by this id, an embedded resource "layout/NAME.xml".</summary>
        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            Assembly app = context.GetType().Assembly;
            XElement layout;
            using (var stream = app.GetManifestResourceStream("layout/" + ResourceName(app, "Layout", resource) + ".xml"))
                layout = XElement.Load(stream);
            View view = Build(app, layout, root);
            // Returns the inflated view even when it was attached, unlike Android, which returns
            // the root in that case.
            if (root != null && attachToRoot) root.AddView(view);
            return view;
        }

        View Build(Assembly app, XElement element, ViewGroup parent)
        {
            string name = element.Name.LocalName;
            // Only the id attribute is read here, so sizes, text, orientation and other layout
            // attributes are ignored, unlike Android, which applies them to the new view.
            string id = (string)element.Attribute(AndroidNs + "id");
            int idValue = id == null ? 0 : ResourceId(app, id.Substring(id.IndexOf('/') + 1));
            if (name == "fragment")
            {
                var activity = (Activity)context;
                var fragment = (Fragment)Activator.CreateInstance(app.GetType((string)element.Attribute(AndroidNs + "name") ?? (string)element.Attribute("class"), true));
                fragment.Id = idValue;
                fragment.Activity = activity;
                activity.FragmentManager.Fragments.Add(fragment);
                fragment.OnCreate(null);
                fragment.View = fragment.OnCreateView(this, parent, null);
                fragment.OnViewCreated(fragment.View, null);
                return fragment.View;
            }
            Type type = name.Contains(".") ? app.GetType(name, true)
                : typeof(View).Assembly.GetType("Android.Widget." + name) ?? typeof(View).Assembly.GetType("Android.Views." + name, true);
            var view = (View)Activator.CreateInstance(type, context);
            view.Id = idValue;
            foreach (var child in element.Elements()) ((ViewGroup)view).AddView(Build(app, child, (ViewGroup)view));
            return view;
        }

        static int ResourceId(Assembly app, string name) =>
            (int)ResourceClass(app, "Id").GetField(name).GetValue(null);

        static string ResourceName(Assembly app, string kind, int value) =>
            ResourceClass(app, kind).GetFields().First(f => f.IsLiteral && (int)f.GetValue(null) == value).Name;

        static Type ResourceClass(Assembly app, string kind) =>
            app.GetTypes().First(t => t.Name == kind && t.DeclaringType?.Name == "Resource");
    }
}

namespace Android.Widget
{
    using Android.Views;

    public enum Orientation { Horizontal = 0, Vertical = 1 }
    public enum LayoutRules { CenterInParent = 13 }

    public class TextView : View
    {
        IInputFilter[] filters = new IInputFilter[0];
        string text = "";
        public TextView(Context context) : base(context) { }

        public string Hint { get; set; }
        public InputTypes InputType { get; set; }
        public int MaxLines { get; private set; }
        public Color TextColor { get; private set; }

        /// <summary>Set text passes through the input filters first, as typed text does.</summary>
        public string Text
        {
            get => text;
            set
            {
                value = value ?? "";
                foreach (var filter in filters)
                    value = filter.FilterFormatted(new Java.Lang.String(value), 0, value.Length, new SpannedString(new Java.Lang.String("")), 0, 0)?.ToString() ?? value;
                text = value;
            }
        }

        public void SetFilters(IInputFilter[] filters) => this.filters = filters;
        public void SetMaxLines(int maxLines) => MaxLines = maxLines;
        public void SetTextColor(Color color) => TextColor = color;
    }

    public class EditText : TextView { public EditText(Context context) : base(context) { } }
    public class Button : TextView { public Button(Context context) : base(context) { } }
    public class ImageView : View { public ImageView(Context context) : base(context) { } }
    public class ImageButton : ImageView { public ImageButton(Context context) : base(context) { } }
    public class ProgressBar : View { public ProgressBar(Context context) : base(context) { } }
    public class FrameLayout : ViewGroup { public FrameLayout(Context context) : base(context) { } }
    public class ScrollView : FrameLayout { public ScrollView(Context context) : base(context) { } }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
        public Orientation Orientation { get; set; }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public GravityFlags Gravity { get; set; }
        }
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context) { }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public List<LayoutRules> Rules { get; } = new List<LayoutRules>();
            public void AddRule(LayoutRules verb) => Rules.Add(verb);
        }
    }

    public class ArrayAdapter : Java.Lang.Object
    {
        protected readonly List<object> items = new List<object>();
        public int DropDownViewResource { get; private set; }
        public int Count => items.Count;
        public object GetItem(int position) => items[position];
        public void SetDropDownViewResource(int resource) => DropDownViewResource = resource;
    }

    public class ArrayAdapter<T> : ArrayAdapter
    {
        /// <summary>
        /// The context and the resource id are ignored, while Android's ArrayAdapter uses them to
        /// create each item's view.
        /// </summary>
        public ArrayAdapter(Context context, int textViewResourceId, T[] objects) { items.AddRange(objects.Cast<object>()); }
    }

    public class Spinner : View
    {
        public Spinner(Context context) : base(context) { }
        public ArrayAdapter Adapter { get; set; }
        public int SelectedItemPosition { get; private set; }
        public object SelectedItem => Adapter != null && SelectedItemPosition < Adapter.Count ? Adapter.GetItem(SelectedItemPosition) : null;
        public void SetSelection(int position) => SelectedItemPosition = position;
    }

    public class MediaController : FrameLayout
    {
        public MediaController(Context context) : base(context) { }
        public View Anchor { get; private set; }
        public void SetAnchorView(View view) => Anchor = view;
    }

    public class VideoView : View
    {
        bool prepared, playing;
        int position, seekWhenPrepared;
        public VideoView(Context context) : base(context) { }

        public event EventHandler Prepared;
        public event EventHandler<MediaPlayer.ErrorEventArgs> Error;

        public MediaController MediaController { get; private set; }
        public int Duration { get; private set; } = -1;
        /// <summary>Host side: the size of the opened video.</summary>
        public int VideoWidth { get; private set; }
        public int VideoHeight { get; private set; }
        public int CurrentPosition => prepared ? position : 0;
        public bool IsPlaying => prepared && playing;

        public void SetMediaController(MediaController controller) => MediaController = controller;

        /// <summary>Prepares on the main thread's next turn: mediainfo reads the video's duration and size.</summary>
        public void SetVideoURI(Android.Net.Uri uri)
        {
            prepared = false;
            position = seekWhenPrepared = 0;
            Device.Post(() => Open(uri));
        }

        public void Start() => playing = true;
        public void Pause() => playing = false;

        public void SeekTo(int msec)
        {
            if (prepared) position = Math.Max(0, Math.Min(msec, Duration));
            else seekWhenPrepared = msec;
        }

        /// <summary>
        /// Playback moves only when the host calls this with a step, not with real time as on
        /// Android, and it stops once the position reaches the duration.
        /// </summary>
        internal void Advance(int msec)
        {
            if (!IsPlaying) return;
            position = Math.Min(Duration, position + msec);
            if (position == Duration) playing = false;
        }

        void Open(Android.Net.Uri uri)
        {
            string[] info = new string[0];
            try
            {
                string path = Context.ContentResolver.PathOf(uri);
                var mediainfo = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("mediainfo", "\"--Inform=Video;%Duration%|%Width%|%Height%\" \"" + path + "\"")
                    { UseShellExecute = false, RedirectStandardOutput = true });
                info = mediainfo.StandardOutput.ReadToEnd().Trim().Split('|');
                mediainfo.WaitForExit();
            }
            catch (Exception) { }
            if (info.Length < 3 || !double.TryParse(info[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double duration))
            {
                Error?.Invoke(this, new MediaPlayer.ErrorEventArgs(1, 0));
                return;
            }
            Duration = (int)duration;
            VideoWidth = int.Parse(info[1]);
            VideoHeight = int.Parse(info[2]);
            prepared = true;
            Prepared?.Invoke(this, EventArgs.Empty);
            if (seekWhenPrepared != 0) SeekTo(seekWhenPrepared);
        }
    }
}

namespace Android.Media
{
    public class MediaPlayer : Java.Lang.Object
    {
        public class ErrorEventArgs : EventArgs
        {
            public ErrorEventArgs(int what, int extra) { What = what; Extra = extra; }
            public int What { get; }
            public int Extra { get; }
            public bool Handled { get; set; }
        }
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public Color(int r, int g, int b, int a) { R = (byte)r; G = (byte)g; B = (byte)b; A = (byte)a; }
        public byte R, G, B, A;
        public static Color Transparent => new Color(0, 0, 0, 0);
        public static Color Orange => new Color(255, 165, 0, 255);
    }

    /// <summary>A decoded image, held by System.Drawing.</summary>
    public class Bitmap : Java.Lang.Object
    {
        System.Drawing.Bitmap image;
        internal Bitmap(System.Drawing.Bitmap image) { this.image = image; }
        public int Width => image.Width;
        public int Height => image.Height;
        public bool IsRecycled => image == null;

        public void Recycle()
        {
            image?.Dispose();
            image = null;
        }
    }

    public static class BitmapFactory
    {
        public static Bitmap DecodeFile(string pathName)
        {
            try { return new Bitmap(new System.Drawing.Bitmap(pathName)); } catch (Exception) { return null; }
        }

        public static Bitmap DecodeStream(System.IO.Stream stream)
        {
            try { return new Bitmap(new System.Drawing.Bitmap(stream)); } catch (Exception) { return null; }
        }
    }
}

namespace Android.Text
{
    public enum InputTypes { ClassText = 1 }

    public interface ISpanned : Java.Lang.ICharSequence { }

    public interface IInputFilter
    {
        Java.Lang.ICharSequence FilterFormatted(Java.Lang.ICharSequence source, int start, int end, ISpanned dest, int dstart, int dend);
    }

    public class SpannedString : Java.Lang.Object, ISpanned
    {
        readonly Java.Lang.ICharSequence text;
        public SpannedString(Java.Lang.ICharSequence source) { text = source; }
        public char CharAt(int index) => text.CharAt(index);
        public int Length() => text.Length();
        public override string ToString() => text.ToString();
    }
}

namespace Android.Util
{
    public static class Log
    {
        public static int Info(string tag, string msg)
        {
            Console.WriteLine("I/" + tag + ": " + msg);
            return 0;
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public class GeneratedEnumAttribute : Attribute { }

    public static class ResourceIdManager
    {
        /// <summary>Xamarin updates the ids of referenced libraries' resources here; the app's own ids are already final.</summary>
        public static void UpdateIdValues() { }
    }
}

// The app's files import these namespaces without using their members; a namespace needs a type.
namespace Android.Content.Res { public class Resources : Java.Lang.Object { } }
namespace Android.Views.InputMethods { public class InputMethodManager : Java.Lang.Object { } }
namespace Android.Graphics.Drawables { public class Drawable : Java.Lang.Object { } }
