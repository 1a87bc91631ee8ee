// Stand-in for Android.App of Xamarin's Mono.Android: activities started from intents and their
// [Activity]/[IntentFilter] attributes, results handed back to OnActivityResult, saved and restored
// instance state, fragments declared in layouts, dialogs whose buttons can be clicked.
// Device is its host side: what the phone and the person holding it do.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1 }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { Actions = actions; }
        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string[] DataMimeTypes { get; set; }
    }

    public class Activity : Context
    {
        /// <summary>
        /// Requested features are only recorded here and never change what is shown. On Android
        /// they change the window's decor.
        /// </summary>
        readonly List<Views.WindowFeatures> features = new List<Views.WindowFeatures>();
        internal View ContentView;

        public Intent Intent { get; set; }
        public FragmentManager FragmentManager { get; } = new FragmentManager();

        protected internal virtual void OnCreate(Bundle savedInstanceState) { }
        protected internal virtual void OnSaveInstanceState(Bundle outState) { }
        protected internal virtual void OnRestoreInstanceState(Bundle savedInstanceState) { }
        protected internal virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }

        public bool RequestWindowFeature(Views.WindowFeatures featureId)
        {
            // Android throws AndroidRuntimeException here; this stub throws
            // InvalidOperationException with the same message.
            if (ContentView != null) throw new InvalidOperationException("requestFeature() must be called before adding content");
            features.Add(featureId);
            return true;
        }

        public void SetContentView(int layoutResID) => ContentView = LayoutInflater.From(this).Inflate(layoutResID, null, false);
        public View FindViewById(int id) => ContentView?.FindViewById(id);

        public void StartActivity(Intent intent) => Device.Start(intent, this, -1);
        public void StartActivityForResult(Intent intent, int requestCode) => Device.Start(intent, this, requestCode);

        public Java.IO.File GetExternalFilesDir(string type)
        {
            var folder = new Java.IO.File(Device.StorageRoot + "/Android/data/" + Device.PackageName + "/files" + (type == null ? "" : "/" + type));
            folder.Mkdirs();
            return folder;
        }
    }

    public class Fragment : Java.Lang.Object
    {
        public Activity Activity { get; internal set; }
        public View View { get; internal set; }
        public int Id { get; internal set; }

        public virtual void OnCreate(Bundle savedInstanceState) { }
        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;
        public virtual void OnViewCreated(View view, Bundle savedInstanceState) { }
        public virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }

        public void StartActivityForResult(Intent intent, int requestCode) => Device.Start(intent, this, requestCode);
    }

    public class FragmentManager : Java.Lang.Object
    {
        internal readonly List<Fragment> Fragments = new List<Fragment>();
        public Fragment FindFragmentById(int id) => Fragments.LastOrDefault(f => f.Id == id);
    }

    public class Dialog : Java.Lang.Object
    {
        public Dialog(Context context) { Context = context; }
        public Context Context { get; }
        public bool IsShowing { get; private set; }

        /// <summary>
        /// Showing only marks the dialog and lists it in Device.Dialogs, and nothing is drawn.
        /// Android adds the dialog's window to the screen.
        /// </summary>
        public void Show()
        {
            IsShowing = true;
            if (!Device.Dialogs.Contains(this)) Device.Dialogs.Add(this);
        }

        /// <summary>
        /// Dismiss, like Hide, only clears IsShowing here. Android's Dismiss also removes the
        /// window and runs the dismiss listeners.
        /// </summary>
        public void Hide() => IsShowing = false;
        public void Dismiss() => IsShowing = false;
    }

    public class AlertDialog : Dialog
    {
        readonly Dictionary<int, Button> buttons = new Dictionary<int, Button>();
        AlertDialog(Context context) : base(context) { }

        public string Title { get; private set; }
        public string Message { get; private set; }
        /// <summary>Host side: the view the dialog shows.</summary>
        public View View { get; private set; }

        /// <summary>
        /// Buttons exist from the builder on, so this stub returns them before Show. Android
        /// returns null until the dialog has been shown.
        /// </summary>
        public Button GetButton(int whichButton) => buttons.TryGetValue(whichButton, out Button b) ? b : null;

        public class Builder
        {
            readonly AlertDialog dialog;
            public Builder(Context context) { dialog = new AlertDialog(context); }

            public Builder SetTitle(string title) { dialog.Title = title; return this; }
            public Builder SetMessage(string message) { dialog.Message = message; return this; }
            public Builder SetView(View view) { dialog.View = view; return this; }
            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => SetButton(DialogButtonType.Positive, text, handler);
            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => SetButton(DialogButtonType.Negative, text, handler);
            /// <summary>
            /// Each call returns the one dialog this builder filled. Android's Create makes a new
            /// dialog every time.
            /// </summary>
            public AlertDialog Create() => dialog;

            Builder SetButton(DialogButtonType which, string text, EventHandler<DialogClickEventArgs> handler)
            {
                var button = new Button(dialog.Context) { Text = text };
                button.Click += delegate
                {
                    handler?.Invoke(dialog, new DialogClickEventArgs((int)which));
                    dialog.Dismiss();
                };
                dialog.buttons[(int)which] = button;
                return this;
            }
        }
    }

    /// <summary>
    /// Host side of the stand-in: the phone. It starts activities, keeps the requests that leave the
    /// app (the system picker, viewers of other apps) until Answer, turns the phone, runs the main
    /// thread's posted work and lets playback time pass.
    /// </summary>
    public static class Device
    {
        public class Request
        {
            public Intent Intent;
            public object Caller;
            public int RequestCode;
        }

        public static string StorageRoot = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "android-sdcard");
        public static string PackageName = "app";
        public static readonly List<Activity> Activities = new List<Activity>();
        public static readonly List<Request> Outside = new List<Request>();
        public static readonly List<Dialog> Dialogs = new List<Dialog>();
        static readonly Queue<Action> looper = new Queue<Action>();

        public static Activity Top => Activities.LastOrDefault();
        public static IEnumerable<AlertDialog> Showing => Dialogs.OfType<AlertDialog>().Where(d => d.IsShowing);

        /// <summary>Taps the app's icon: starts the activity marked MainLauncher in the app's assembly.</summary>
        public static Activity Launch(System.Reflection.Assembly app)
        {
            using (var manifest = app.GetManifestResourceStream("AndroidManifest.xml"))
                if (manifest != null) PackageName = System.Xml.Linq.XElement.Load(manifest).Attribute("package").Value;
            Type main = app.GetTypes().First(t => t.GetCustomAttributes(typeof(ActivityAttribute), false).Cast<ActivityAttribute>().Any(a => a.MainLauncher));
            Start(new Intent((Context)null, main) { Action = "android.intent.action.MAIN" }, null, -1);
            return Top;
        }

        /// <summary>Starts the activity the intent names or whose intent filter takes it; any other intent leaves the app.</summary>
        public static void Start(Intent intent, object caller, int requestCode)
        {
            // Filter categories are ignored here. Android delivers an implicit intent only to
            // filters that list the default category.
            Type target = intent.Component ?? AppDomain.CurrentDomain.GetAssemblies().SelectMany(TypesOf)
                .FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && t.GetCustomAttributes(typeof(IntentFilterAttribute), false)
                    .Cast<IntentFilterAttribute>().Any(f => f.Actions.Contains(intent.Action) && (f.DataMimeTypes == null || f.DataMimeTypes.Any(m => MimeMatches(m, intent.Type)))));
            if (target == null)
            {
                Outside.Add(new Request { Intent = intent, Caller = caller, RequestCode = requestCode });
                return;
            }
            Create(target, intent, null);
        }

        /// <summary>Answers the last request that left the app, as the other app or the system would.</summary>
        public static void Answer(Result result, Intent data)
        {
            var request = Outside.Last(r => r.RequestCode >= 0);
            Outside.Remove(request);
            if (request.Caller is Fragment fragment) fragment.OnActivityResult(request.RequestCode, result, data);
            else ((Activity)request.Caller).OnActivityResult(request.RequestCode, result, data);
        }

        /// <summary>Turns the phone: the top activity saves its state and is made again from it.</summary>
        public static Activity Rotate()
        {
            Activity old = Top;
            var state = new Bundle();
            old.OnSaveInstanceState(state);
            Activities.Remove(old);
            foreach (var dialog in Dialogs.Where(d => d.Context == old)) dialog.Dismiss();
            Activity made = Create(old.GetType(), old.Intent, state);
            made.OnRestoreInstanceState(state);
            return made;
        }

        public static void Post(Action work) => looper.Enqueue(work);

        /// <summary>Runs the main thread's posted work until none is left.</summary>
        public static void Run()
        {
            while (looper.Count > 0) looper.Dequeue()();
        }

        /// <summary>Lets the given milliseconds of playback time pass.</summary>
        public static void Advance(int msec)
        {
            foreach (var activity in Activities) Advance(activity.ContentView, msec);
        }

        static void Advance(View view, int msec)
        {
            if (view is VideoView video) video.Advance(msec);
            if (view is ViewGroup group) foreach (var child in group.Children) Advance(child, msec);
        }

        static Activity Create(Type type, Intent intent, Bundle state)
        {
            var activity = (Activity)Activator.CreateInstance(type);
            activity.Intent = intent;
            Activities.Add(activity);
            activity.OnCreate(state);
            return activity;
        }

        static bool MimeMatches(string filter, string type) =>
            type != null && (filter == type || filter.EndsWith("/*") && type.StartsWith(filter.Substring(0, filter.Length - 1)));

        static IEnumerable<Type> TypesOf(System.Reflection.Assembly assembly)
        {
            try { return assembly.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }
    }
}
