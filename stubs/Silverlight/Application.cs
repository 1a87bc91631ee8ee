// Stand-in for the Silverlight runtime and its browser bridge: the application hosted in or out of
// the browser, Host.Content, a dispatcher running DispatcherTimers on a clock that moves only when
// nothing else is left to do, bundled resources, HtmlPage.Window printing to standard output,
// IsolatedStorageSettings kept in Mono's isolated storage. Plugin is its host side.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

[assembly: System.Windows.Markup.XmlnsDefinition("http://schemas.microsoft.com/winfx/2006/xaml/presentation", "System.Windows")]
[assembly: System.Windows.Markup.XmlnsDefinition("http://schemas.microsoft.com/winfx/2006/xaml/presentation", "System.Windows.Controls")]
[assembly: System.Windows.Markup.XmlnsDefinition("http://schemas.microsoft.com/winfx/2006/xaml/presentation", "System.Windows.Controls.Primitives")]
[assembly: System.Windows.Markup.XmlnsDefinition("http://schemas.microsoft.com/winfx/2006/xaml/presentation", "System.Windows.Data")]
[assembly: System.Windows.Markup.XmlnsDefinition("http://schemas.microsoft.com/winfx/2006/xaml/presentation", "System.Windows.Media")]
[assembly: System.Windows.Markup.XmlnsDefinition("http://schemas.microsoft.com/winfx/2006/xaml/presentation", "System.Windows.Media.Animation")]
[assembly: System.Windows.Markup.XmlnsDefinition("http://schemas.microsoft.com/winfx/2006/xaml/presentation", "System.Windows.Shapes")]

namespace System.Windows
{
    public enum InstallState { NotInstalled, Installing, Installed, InstallFailed }

    public class StartupEventArgs : EventArgs
    {
        public IDictionary<string, string> InitParams { get; internal set; }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception ex, bool handled) { ExceptionObject = ex; Handled = handled; }
        public Exception ExceptionObject { get; }
        public bool Handled { get; set; }
    }

    public class CheckAndDownloadUpdateCompletedEventArgs : EventArgs
    {
        public bool UpdateAvailable { get; internal set; }
    }

    public class Window
    {
        public void Close() => Plugin.Close();
    }

    public class SilverlightHost
    {
        public Interop.Content Content { get; } = new Interop.Content();
        public Uri Source { get; internal set; }
    }

    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();
        public Dispatcher Dispatcher => Dispatcher.Main;
    }

    public class Application
    {
        public Application() { Current = this; }

        public static Application Current { get; private set; }
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();
        public UIElement RootVisual { get; set; }
        public SilverlightHost Host { get; } = new SilverlightHost();
        public bool IsRunningOutOfBrowser { get; internal set; }
        public InstallState InstallState { get; private set; }
        public Window MainWindow { get; } = new Window();

        public event EventHandler<StartupEventArgs> Startup;
        public event EventHandler Exit;
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;
        public event EventHandler InstallStateChanged;
        public event EventHandler<CheckAndDownloadUpdateCompletedEventArgs> CheckAndDownloadUpdateCompleted;

        /// <summary>
        /// Asks the origin whether a newer player is there; Plugin.UpdateAvailable is its answer. It
        /// comes after a download's time on the dispatcher's clock, as the new player is fetched first.
        /// </summary>
        public void CheckAndDownloadUpdateAsync() => DispatcherTimer.Once(TimeSpan.FromSeconds(1),
            () => CheckAndDownloadUpdateCompleted?.Invoke(this, new CheckAndDownloadUpdateCompletedEventArgs { UpdateAvailable = Plugin.UpdateAvailable }));

        public bool Install()
        {
            foreach (var state in new[] { InstallState.Installing, InstallState.Installed })
            {
                InstallState = state;
                InstallStateChanged?.Invoke(this, EventArgs.Empty);
            }
            return true;
        }

        /// <summary>A file bundled with the application: an embedded resource of its assembly under the same name.</summary>
        public static Resources.StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            Stream stream = Current.GetType().Assembly.GetManifestResourceStream(uriResource.OriginalString.TrimStart('/'));
            return stream == null ? null : new Resources.StreamResourceInfo(stream);
        }

        /// <summary>Loads the XAML bundled as "/Assembly;component/Name.xaml" into the component.</summary>
        public static void LoadComponent(object component, Uri resourceLocator) =>
            Controls.Xaml.Load(component, resourceLocator.OriginalString.Split(new[] { ";component/" }, StringSplitOptions.None)[1]);

        internal void Start(StartupEventArgs args) => Startup?.Invoke(this, args);
        internal void End() => Exit?.Invoke(this, EventArgs.Empty);
        internal void Unhandled(Exception e) => UnhandledException?.Invoke(this, new ApplicationUnhandledExceptionEventArgs(e, false));
    }

    /// <summary>
    /// Host side of the stand-in: the browser plug-in, or the out-of-browser window. It starts the
    /// application with its init parameters, source and window size, and runs its dispatcher.
    /// </summary>
    public static class Plugin
    {
        static bool closed;

        /// <summary>What the origin answers when the out-of-browser player checks for an update.</summary>
        public static bool UpdateAvailable;

        public static T Start<T>(IDictionary<string, string> initParams, Uri source, double width, double height, bool outOfBrowser) where T : Application, new()
        {
            closed = false;
            Dispatcher.Main = new Dispatcher();
            SynchronizationContext.SetSynchronizationContext(Dispatcher.Main.Context);
            T app = new T();
            app.Host.Source = source;
            app.Host.Content.ActualWidth = width;
            app.Host.Content.ActualHeight = height;
            app.IsRunningOutOfBrowser = outOfBrowser;
            Dispatcher.Main.BeginInvoke(() => app.Start(new StartupEventArgs { InitParams = initParams }));
            return app;
        }

        /// <summary>Runs the dispatcher until the condition holds, the window is closed, nothing is left to do or the clock has moved on by the limit.</summary>
        public static void Run(TimeSpan limit, Func<bool> until) => Dispatcher.Main.Run(limit, () => closed || until());

        /// <summary>The window is closed: the application exits.</summary>
        public static void Close()
        {
            if (closed) return;
            closed = true;
            Application.Current.End();
        }
    }

    public class ResourceDictionary : Dictionary<object, object> { }
}

namespace System.Windows.Interop
{
    public class Content
    {
        bool fullScreen;
        public double ActualWidth { get; internal set; }
        public double ActualHeight { get; internal set; }
        public double ZoomFactor { get; internal set; } = 1;
        public event EventHandler FullScreenChanged;
        public event EventHandler Resized;

        public bool IsFullScreen
        {
            get => fullScreen;
            set
            {
                if (fullScreen == value) return;
                fullScreen = value;
                FullScreenChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Host side: the person resizes the window.</summary>
        public void Resize(double width, double height)
        {
            ActualWidth = width;
            ActualHeight = height;
            Resized?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        public StreamResourceInfo(Stream stream) { Stream = stream; }
        public Stream Stream { get; }
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        internal static Dispatcher Main = new Dispatcher();
        readonly Queue<Action> queue = new Queue<Action>();
        internal readonly List<DispatcherTimer> Timers = new List<DispatcherTimer>();
        readonly SemaphoreSlim posted = new SemaphoreSlim(0);
        int pending;

        internal Dispatcher() { Context = new DispatcherContext(this); }
        internal SynchronizationContext Context { get; }
        /// <summary>The dispatcher's clock: it moves to the next timer when no work and no download is left.</summary>
        public TimeSpan Now { get; private set; }

        public void BeginInvoke(Action a)
        {
            lock (queue) queue.Enqueue(a);
            posted.Release();
        }

        /// <summary>Runs work off the dispatcher, then its result on it; the clock waits for it.</summary>
        internal void Background<T>(Func<T> work, Action<T> done, Action<Exception> failed)
        {
            Interlocked.Increment(ref pending);
            Task.Run(work).ContinueWith(t =>
            {
                BeginInvoke(() => { if (t.IsFaulted) failed(t.Exception.InnerException); else done(t.Result); });
                Interlocked.Decrement(ref pending);
            });
        }

        internal void Run(TimeSpan limit, Func<bool> until)
        {
            limit += Now;
            while (!until())
            {
                Action next = null;
                lock (queue) if (queue.Count > 0) next = queue.Dequeue();
                if (next == null && pending > 0)
                {
                    posted.Wait(50);
                    continue;
                }
                DispatcherTimer timer = next == null ? Timers.OrderBy(t => t.Due).FirstOrDefault() : null;
                if (next == null && (timer == null || timer.Due > limit)) return;
                if (timer != null)
                {
                    Now = timer.Due;
                    timer.Due = Now + timer.Step;
                    next = timer.Fire;
                }
                try { next(); } catch (Exception e) { Application.Current.Unhandled(e); }
            }
        }

        class DispatcherContext : SynchronizationContext
        {
            readonly Dispatcher dispatcher;
            public DispatcherContext(Dispatcher dispatcher) { this.dispatcher = dispatcher; }
            public override void Post(SendOrPostCallback d, object state) => dispatcher.BeginInvoke(() => d(state));
            public override void OperationStarted() => Interlocked.Increment(ref dispatcher.pending);
            public override void OperationCompleted() => Interlocked.Decrement(ref dispatcher.pending);
            public override SynchronizationContext CreateCopy() => this;
        }
    }

    public class DispatcherTimer
    {
        readonly Dispatcher dispatcher = Dispatcher.Main;
        public TimeSpan Interval { get; set; }
        public bool IsEnabled { get; private set; }
        public event EventHandler Tick;
        internal TimeSpan Due;
        internal TimeSpan Step => Interval > TimeSpan.Zero ? Interval : TimeSpan.FromMilliseconds(1);

        public void Start()
        {
            Due = dispatcher.Now + Step;
            if (!IsEnabled) dispatcher.Timers.Add(this);
            IsEnabled = true;
        }

        public void Stop()
        {
            dispatcher.Timers.Remove(this);
            IsEnabled = false;
        }

        internal void Fire() => Tick?.Invoke(this, EventArgs.Empty);

        /// <summary>Runs the action once, after the time has passed on the dispatcher's clock.</summary>
        internal static DispatcherTimer Once(TimeSpan time, Action apply)
        {
            var timer = new DispatcherTimer { Interval = time };
            timer.Tick += (s, e) => { timer.Stop(); apply(); };
            timer.Start();
            return timer;
        }
    }
}

namespace System.Windows.Browser
{
    public class ScriptObject
    {
        /// <summary>Host side: the page functions called, in order.</summary>
        public static readonly List<string> Calls = new List<string>();

        public object Invoke(string name, params object[] args)
        {
            Calls.Add(name);
            Console.WriteLine("page: " + name + "(" + string.Join(", ", (args ?? new object[0]).Select(Format)) + ")");
            return null;
        }

        /// <summary>The page holds no objects of its own: every property is undefined.</summary>
        public object GetProperty(string name) => null;

        static string Format(object value) =>
            value is IDictionary<string, object> d ? "{" + string.Join(", ", d.Select(p => p.Key + ": " + p.Value)) + "}" : value + "";
    }

    public class HtmlWindow : ScriptObject
    {
        /// <summary>Prints a console call; a thrown error is raised as a script error.</summary>
        public object Eval(string code)
        {
            if (code.StartsWith("throw ")) throw new InvalidOperationException("Script error: " + code);
            Console.WriteLine("page: " + code);
            return null;
        }
    }

    public static class HtmlPage
    {
        static readonly HtmlWindow window = new HtmlWindow();

        /// <summary>Out of the browser there is no page.</summary>
        public static HtmlWindow Window => Application.Current.IsRunningOutOfBrowser ? throw new InvalidOperationException("The DOM/scripting bridge is disabled.") : window;
    }

    public static class HttpUtility
    {
        public static string HtmlDecode(string html) => System.Net.WebUtility.HtmlDecode(html);
    }
}

namespace System.IO.IsolatedStorage
{
    /// <summary>The application's settings, kept in a file of Mono's isolated storage, one "key\ttype\tvalue" a line.</summary>
    public class IsolatedStorageSettings
    {
        const string FileName = "ApplicationSettings.txt";
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        static IsolatedStorageSettings settings;

        public static IsolatedStorageSettings ApplicationSettings => settings ?? (settings = Load());

        public bool Contains(string key) => values.ContainsKey(key);
        public void Add(string key, object value) { values.Add(key, value); Save(); }

        public object this[string key]
        {
            get => values[key];
            set { values[key] = value; Save(); }
        }

        static IsolatedStorageFile Store => IsolatedStorageFile.GetUserStoreForAssembly();

        static IsolatedStorageSettings Load()
        {
            var loaded = new IsolatedStorageSettings();
            if (!Store.FileExists(FileName)) return loaded;
            using (var reader = new StreamReader(Store.OpenFile(FileName, FileMode.Open)))
                foreach (var line in reader.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split('\t')))
                    loaded.values[line[0]] = Convert.ChangeType(line[2], Type.GetType(line[1]), Globalization.CultureInfo.InvariantCulture);
            return loaded;
        }

        void Save()
        {
            using (var writer = new StreamWriter(Store.OpenFile(FileName, FileMode.Create)))
                foreach (var pair in values)
                    writer.Write(pair.Key + "\t" + pair.Value.GetType().FullName + "\t" + Convert.ToString(pair.Value, Globalization.CultureInfo.InvariantCulture) + "\n");
        }
    }
}
