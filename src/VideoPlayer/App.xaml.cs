/*
 * Builds and configures the player at startup, and gives the rest of the program access to
 * host-page settings, messages and logging. Startup parameters come from the bundled
 * parameters.json when running out of browser, or from the host page's init params otherwise. They
 * are applied to a new Page, and saved captions, mute and volume are then restored from isolated
 * storage. License acquisition is then pointed at videoLicense.do on the hosting server: it runs
 * up front for downloads, or on demand through the media element. The static helpers ask the
 * page's WebShop script object first and fall back to bundled JSON resources when that call
 * throws.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Resources;
using System.Windows.Threading;
using System.Windows.Browser;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.Json;
using System.Globalization;

namespace VideoPlayer{
	public partial class App : Application
	{
		/// <summary>
		/// Opened on the first out-of-browser log call, then reused; it is closed on exit and on
		/// any unhandled exception.
		/// </summary>
		private StreamWriter logWriter;

		/// <summary>
		/// Parsed properties.json, cached after the first successful load; it stays null after a
		/// failed load, so the next call tries again.
		/// </summary>
		private static JsonObject properties;
		
		/// <summary>
		/// Parsed messages.json, cached the same way as properties.
		/// </summary>
		private static JsonObject messages;

		/// <summary>
		/// Starts true so that logging during startup runs; Startup later replaces it with the
		/// Debug parameter, so a missing parameter turns logging off.
		/// </summary>
		private bool Debug = true;

        public App()
        {
            // Lifecycle handlers are attached before InitializeComponent loads the XAML resources
            // that Startup later reads.
            this.Startup += this.Application_Startup;
            this.Exit += this.Application_Exit;
            this.UnhandledException += this.Application_UnhandledException;

            InitializeComponent();
        }

        private void Application_Startup(object sender, StartupEventArgs args)
        {
			log("Startup");
			IDictionary<string, string> init = new System.Collections.Generic.Dictionary<string, string>();
			if(Current.IsRunningOutOfBrowser) {
				try{
					// The completion handler casts RootVisual to Page, and RootVisual is only
					// assigned further down this method.
					CheckAndDownloadUpdateCompleted += this.CheckCompleted;
					CheckAndDownloadUpdateAsync();
					StreamResourceInfo streamInfo = Application.GetResourceStream(new Uri("parameters.json", UriKind.Relative));
					JsonObject root = (JsonObject)JsonValue.Load(streamInfo.Stream);
					foreach(KeyValuePair<string, JsonValue> item in root) {
						// Non-string JSON values keep their JSON text, so a boolean true becomes
						// "true" and matches the ToLower() == "true" checks below.
						init[item.Key] = item.Value.JsonType == JsonType.String ? (string)item.Value : item.Value.ToString();
					}
					Guid key = new Guid(Convert.FromBase64String(init["Key"]));
					bool licensed = false;
					foreach(MediaLicense license in LicenseManagement.SelectLicenses(key)) {
						log(license.KeyId+", "+license.ExpirationDate.Value+", "+license.Usable);
						// Licensed if any license is usable and expires after now; the result is
						// only logged, and any exception in this block, such as a missing Key, is
						// swallowed.
						licensed |= license.Usable && license.ExpirationDate.Value.CompareTo(DateTimeOffset.Now) > 0;
					}
					log(licensed ? "Licensed" : "Not Licensed");
				} catch {}
			} else {
				// Replaces the empty dictionary with the host page's parameters.
				init = args.InitParams;
			}

			if(init.ContainsKey("Color")) {
				try{
					string color = init["Color"];
					// Expects "#RRGGBB": for "#3366CC", r = 0x33 = 51, g = 0x66 = 102 and b = 0xCC
					// = 204; a malformed value is ignored through the catch.
					byte r = Convert.ToByte(color.Substring(1, 2), 16);
					byte g = Convert.ToByte(color.Substring(3, 2), 16);
					byte b = Convert.ToByte(color.Substring(5, 2), 16);
					(Resources["color"] as SolidColorBrush).Color = Color.FromArgb(0xFF, r, g, b);
				} catch {}
			}
			if(Current.IsRunningOutOfBrowser) {
				(Resources["background"] as SolidColorBrush).Color = Color.FromArgb(0xFF, 0x00, 0x00, 0x00);
			}
			
			Page page = new Page();
			RootVisual = page;
			// Only "true" in any letter case enables logging, so log calls after this point write
			// nothing otherwise.
			Debug = init.ContainsKey("Debug") && init["Debug"].ToLower() == "true";
			if(init.ContainsKey("Locale")) {
				page.Locale = init["Locale"];
			}
			if(init.ContainsKey("AutoPlay")) {
				page.Media.AutoPlay = init["AutoPlay"].ToLower() == "true";
			}
			if(init.ContainsKey("Preview")) {
				page.Preview = init["Preview"].ToLower() == "true";
			}
			if(init.ContainsKey("EndScreenText")) {
				page.EndScreenText = init["EndScreenText"];
			}
			if(init.ContainsKey("Position")) {
				// Invariant culture makes "1.5" parse the same under any system locale; a value
				// that is not a number throws out of Startup, since there is no catch here.
				page.MediaPosition = Convert.ToDouble(init["Position"], CultureInfo.InvariantCulture);
			}
			if(init.ContainsKey("StartPosition")) {
				page.StartPosition = Convert.ToDouble(init["StartPosition"], CultureInfo.InvariantCulture);
			}
			if(init.ContainsKey("Duration")) {
				page.Duration = Convert.ToDouble(init["Duration"], CultureInfo.InvariantCulture);
			}
			if(init.ContainsKey("AspectRatio")) {
				page.AspectRatio = Convert.ToDouble(init["AspectRatio"], CultureInfo.InvariantCulture);
			}
			if(init.ContainsKey("Overscan")) {
				page.Overscan = Convert.ToDouble(init["Overscan"], CultureInfo.InvariantCulture);
			}
			if(init.ContainsKey("LargeUI")) {
				page.LargeUI = init["LargeUI"].ToLower() == "true";
			}
			if(init.ContainsKey("Source")) {
				page.LoadMedia(init["Source"]);
			}
			if(init.ContainsKey("Image")) {
				page.LoadImage(init["Image"]);
			}

			try{
				// A disabled store throws IsolatedStorageException, which leaves the page at its
				// defaults.
				IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;
				if(settings.Contains("Captions")) {
					page.CaptionsToggle.IsChecked = (bool)settings["Captions"];
				}
				if(settings.Contains("Mute")) {
					page.MuteToggle.IsChecked = (bool)settings["Mute"];
				}
				if(settings.Contains("Volume")) {
					page.Media.Volume = (double)settings["Volume"];
				}
			} catch(IsolatedStorageException){
				log("Application Storage disabled");
			}

			DispatcherTimer timer = new DispatcherTimer();
			timer.Tick += delegate(object s, EventArgs e) {CheckActualSize(s);};
			// Polls every 100 ms until CheckActualSize sees a laid-out host and stops the timer.
			timer.Interval = new TimeSpan(0, 0, 0, 0, 100);
			timer.Start();

			UriBuilder ub = new UriBuilder(Uri.UriSchemeHttps, Application.Current.Host.Source.Host, -1, "videoLicense.do", "?playready=true");
			if(init.ContainsKey("Download")) {
				Current.InstallStateChanged += delegate(object s, EventArgs e) {page.UpdateInstallUI();};
				if(init.ContainsKey("Key")) {
					Guid key = new Guid(Convert.FromBase64String(init["Key"]));
					LicenseAcquirer la = new LicenseAcquirer();
					// The Query getter returns the text with its leading '?' and the setter adds
					// one back, so Substring(1) stops the '?' from doubling.
					ub.Query = ub.Query.Substring(1);
					if(init.ContainsKey("Persistent")) {
						ub.Query = ub.Query.Substring(1) + "&persistent=true";
					}
					la.LicenseServerUriOverride = ub.Uri;
					if(init.ContainsKey("ExpirationDate")) {
						// The expiration date reaches the license server as the challenge's custom
						// data.
						la.ChallengeCustomData = init["ExpirationDate"];
					}
					la.AcquireLicenseCompleted += LicenseAcquired;
					// Acquires the license for the key ahead of playback; LicenseAcquired then
					// updates the page.
					la.AcquireLicenseAsync(key, ContentKeyType.Unprotected, Guid.Empty);
					page.UpdateStatus("Acquiring License");
				} else {
					page.UpdateInstallUI();
				}
			} else {
				if(page.Preview) {
					ub.Query = ub.Query.Substring(1) + "&preview=true";
				}
				// Streaming mode: the media element asks this server for licenses itself when
				// playback needs them.
				page.Media.LicenseAcquirer = new LicenseAcquirer();
				page.Media.LicenseAcquirer.LicenseServerUriOverride = ub.Uri;
			}
		}
		
		private void CheckCompleted(object sender, CheckAndDownloadUpdateCompletedEventArgs args) {
			if(args.UpdateAvailable) {
				Page page = RootVisual as Page;
				// Playback stops because the update only takes effect after the player restarts.
				page.Media.Stop();
				page.UpdateAvailable.Visibility = Visibility.Visible;
				page.UpdateStatus("Update Available: Restart the player to apply the update");
			}
		}

		private void CheckActualSize(object sender) {
			// The product is positive only when both sides are nonzero; for example, 640 × 0 gives
			// 0, so polling continues.
			if(Host.Content.ActualWidth*Host.Content.ActualHeight > 0) {
				(sender as DispatcherTimer).Stop();
				Page page = RootVisual as Page;
				page.OnResize();
			}
		}

		private void LicenseAcquired(object sender, AcquireLicenseCompletedEventArgs args) {
			Page page = RootVisual as Page;
			if(args.Error == null) {
				page.UpdateInstallUI();
			} else {
				page.UpdateStatus("Failed to Acquire License");
			}
		}

		private void Application_Exit(object sender, EventArgs args) {
			if(logWriter != null) logWriter.Close();
		}

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
			// The log file is closed before reporting; the exception is not marked handled here.
			if(logWriter != null) logWriter.Close();
			if(!Debugger.IsAttached){
				// Reporting is queued on the dispatcher and skipped while a debugger is attached.
				Deployment.Current.Dispatcher.BeginInvoke(delegate(){ReportErrorToDOM(e);});
			}
        }

        private void ReportErrorToDOM(ApplicationUnhandledExceptionEventArgs e)
        {
			eval("console.group();");
			// Throwing inside the page shows the error in the browser console, inside the opened
			// group.
			eval("throw new Error(\"Unhandled Error in Silverlight Application\");");
			log(e.ExceptionObject.Message);
			log(e.ExceptionObject.StackTrace);
			eval("console.groupEnd();");
        }

		public void eval(string code) {
			// Out of browser there is no page, so the code is dropped; script errors are
			// swallowed.
			if(!Current.IsRunningOutOfBrowser) {
				try {
					HtmlPage.Window.Eval(code);
				} catch {
				}
			}
		}

		public void log(object message) {
			if(Debug) {
				try {
					if(Current.IsRunningOutOfBrowser) {
						if(logWriter == null) {
							string dir = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
							dir = Path.Combine(dir, "PrinoLin");
							if(!Directory.Exists(dir)) Directory.CreateDirectory(dir);
							string path = Path.Combine(dir, "log.txt");
							logWriter = File.AppendText(path);
						}
						logWriter.WriteLine(message);
					} else {
						// Backslashes are doubled first so the later escapes are not doubled
						// again; for example, a"b\c becomes console.log("a'b\\c");.
						eval("console.log(\""+(message+"").Replace("\\", "\\\\").Replace("\"", "'").Replace("\r", "\\r").Replace("\n", "\\n")+"\");");
					}
				} catch {
				}
			}
		}

		private static JsonObject getProperties() {
			if(properties == null) {
				try {
					StreamResourceInfo streamInfo = Application.GetResourceStream(new Uri("properties.json", UriKind.Relative));
					properties = (JsonObject)JsonValue.Load(streamInfo.Stream);
				} catch {
				}
			}
			return properties;
		}

		public static object getProperty(string key) {
			try {
				// Uses the page script's value when available; any failure, including a missing
				// WebShop object, falls through to properties.json.
				return ((ScriptObject)HtmlPage.Window.GetProperty("WebShop")).Invoke("getProperty", key);
			} catch {
				// Numbers come back as double, as the page's script gives them.
				JsonValue value = getProperties()[key];
				return value.JsonType == JsonType.Number ? (double)value : (object)value;
			}
		}
		
		public static bool isProperty(string key) {
			try {
				return (bool)((ScriptObject)HtmlPage.Window.GetProperty("WebShop")).Invoke("isProperty", key);
			} catch {
				// The fallback returns true only for the JSON string "true".
				return (string)getProperties()[key] == "true";
			}
		}

		private static JsonObject getMessages() {
			if(messages == null) {
				try {
					StreamResourceInfo streamInfo = Application.GetResourceStream(new Uri("messages.json", UriKind.Relative));
					messages = (JsonObject)JsonValue.Load(streamInfo.Stream);
				} catch {
				}
			}
			return messages;
		}

		public static string getMessage(string key) {
			try {
				return (string)((ScriptObject)HtmlPage.Window.GetProperty("WebShop")).Invoke("getMessage", key);
			} catch {
				// If the script call fails, the message comes from messages.json; a missing key or
				// resource makes the fallback throw.
				return (string)getMessages()[key];
			}
		}
		
		public static bool checkPermissions(string key) {
			try {
				return (bool)((ScriptObject)HtmlPage.Window.GetProperty("WebShop")).Invoke("checkPermissions", key);
			} catch {
				// There is no local fallback, so permission is denied whenever the script call
				// fails.
				return false;
			}
		}
    }
}
