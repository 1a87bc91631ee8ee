/*
 * Drives a video player control: it loads a source, then wires the media element's events to the
 * on-screen controls, captions and the hosting page. LoadMedia chooses a path by the source's
 * ending: Smooth Streaming, a manifest lookup, a playlist, a download cached on disk, or a plain
 * media URL. MediaOpened sets the seek slider's range from StartPosition and Duration and starts a
 * 100 ms timer. On each tick MediaTick syncs the slider and tooltip, reports to the page, and ends
 * playback once the slider maximum is reached. OnResize scales the whole layout by 1 or 2.
 * Caption, mute and volume choices are saved to isolated storage, and events reach JavaScript
 * functions through invoke, which swallows failures.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Browser;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Globalization;
using Microsoft.Web.Media.SmoothStreaming;
using System.Net;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace VideoPlayer {
	public partial class Page : UserControl {
		/// <summary>
		/// Culture name such as "en-US". MarkersRead matches it against each caption language,
		/// first in full and then by its first two letters.
		/// </summary>
		public string Locale;
		/// <summary>
		/// Shown by MediaEnded. If it is empty in preview mode, an App message is used instead; if
		/// the text is still empty, no end screen appears.
		/// </summary>
		public string EndScreenText   = "";
		/// <summary>
		/// Milliseconds added to StartPosition when media opens. DowngradeStream sets it so
		/// playback resumes at the same spot after the source changes.
		/// </summary>
		public double MediaPosition   =  0;
		/// <summary>
		/// Milliseconds. When positive it becomes the slider minimum, so seeking, stopping and
		/// ticks treat it as the start of the clip.
		/// </summary>
		public double StartPosition   =  0;
		/// <summary>
		/// Length in milliseconds of the playable window after StartPosition. When it is 0, the
		/// slider runs to the media's own end position; preview mode may set it in MediaOpened.
		/// </summary>
		public double Duration        =  0;
		/// <summary>
		/// Last source passed to LoadMedia. It is reused to reload after a failed Play, to build
		/// the login URL, and as a fallback caption base.
		/// </summary>
		public string Source          = null;
		/// <summary>
		/// 0 means MediaResize uses the video's natural width/height ratio; ManifestReady
		/// overwrites it from DisplayWidth/DisplayHeight.
		/// </summary>
		public double AspectRatio     =  0;
		/// <summary>
		/// Fraction of the video cropped from each side through a negative margin outside
		/// fullscreen. For example, 0.05 on a 640 px wide container gives a margin of -32.
		/// </summary>
		public double Overscan        =  0;
		public bool   Preview         = false;
		/// <summary>
		/// Forces the doubled UI scale whatever the window size.
		/// </summary>
		public bool   LargeUI         = false;
		
		/// <summary>
		/// Gate for ShowControls. It is false while loading, after an error and on the end screen,
		/// and becomes true only at the end of MediaOpened.
		/// </summary>
		private bool              ControlsEnabled = false;
		/// <summary>
		/// Replaced in MediaOpened. Its IsEnabled also serves as a flag: when the timer is stopped,
		/// PositionChanged and MoveTooltip treat the slider as user-driven.
		/// </summary>
		private DispatcherTimer   mediaTimer      = new DispatcherTimer();
		/// <summary>
		/// Element that had focus when the controls were hidden; ShowControls gives focus back to
		/// it.
		/// </summary>
		private object            Focused         = null;
		/// <summary>
		/// Last mouse position relative to LayoutRoot; the tooltip is centred on its X.
		/// </summary>
		private Point             p               = new Point(0, 0);
		private Dictionary<string, string> MediaFailedMessages = new Dictionary<string, string>() {
			{ "6002", "Failed to Acquire License" },
			{ "6018", "Licensing Failed" }
		};
		/// <summary>
		/// Ceiling used by DowngradeStream for progressive sources, and appended with "000" to form
		/// the query value. Each step subtracts 250, and a step runs only while the value is above
		/// 250, so from 1000 it goes 750, 500, 250 and then stops.
		/// </summary>
		private int               bitrate         = 1000;
		/// <summary>
		/// Created in MediaOpened only for sources without Smooth Streaming; it fires
		/// DowngradeStream after 5 s of buffering.
		/// </summary>
		private DispatcherTimer   bufferingTimer;

		/// <summary>
		/// Subscribes to the host's fullscreen and resize events so that layout and the fullscreen
		/// toggle follow changes from any cause.
		/// </summary>
		public Page() {
			InitializeComponent();
			Application.Current.Host.Content.FullScreenChanged += FullscreenChanged;
			Application.Current.Host.Content.Resized            += WindowResize;

			Locale = CultureInfo.CurrentCulture.Name;
		}
		
		/// <summary>
		/// Chooses the action from the element's current state. If Play throws, the whole Source is
		/// reloaded through LoadMedia instead. After a pause the icon is set to off with the
		/// tooltip "Play".
		/// </summary>
		private void MediaPlayPause(object sender, RoutedEventArgs args) {
			var play = Media.CurrentState == SmoothStreamingMediaElementState.Playing;
			if (play) {
				Media.Pause();
				mediaTimer.Stop();
			} else {
				try {
					Media.Play();
					mediaTimer.Start();
				} catch (Exception) { LoadMedia(Source); }
			}
			ToggleIcon(PlayPauseButton, !play, play ? "Play" : "Pause");
		}
		
		/// <summary>
		/// Rewinds to the slider minimum rather than to the media start, so a clip window restarts
		/// at StartPosition. It calls MediaTick once to redraw the slider while the timer is
		/// stopped, then tells the page. Any exception is ignored.
		/// </summary>
		private void MediaStop(object sender, RoutedEventArgs args) {
			try {
				Media.Stop();
				Media.Position = TimeSpan.FromMilliseconds(Position.Minimum);
				mediaTimer.Stop();
				MediaTick(sender, args);
				ToggleIcon(PlayPauseButton, false, "Play");
				invoke("onSilverlightMediaStop");
			} catch (Exception) {}
		}
		
		/// <summary>
		/// Pauses, then steps back one second, clamped to the slider minimum. For example, at 500
		/// ms with a minimum of 0 the position goes to 0.
		/// </summary>
		private void MediaBackward(object sender, RoutedEventArgs args) {
			Media.Pause();
			mediaTimer.Stop();
			ToggleIcon(PlayPauseButton, false, "Play");
			var p = Media.Position.TotalMilliseconds - 1000;
			Media.Position = TimeSpan.FromMilliseconds(Math.Max(p, Position.Minimum));
			MediaTick(sender, args);
		}
		
		/// <summary>
		/// Steps forward one second, clamped to the slider maximum; the millisecond value is
		/// rounded to an int for the TimeSpan constructor.
		/// </summary>
		private void MediaForward(object sender, RoutedEventArgs args) {
			Media.Pause();
			mediaTimer.Stop();
			ToggleIcon(PlayPauseButton, false, "Play");
			var p = Media.Position.TotalMilliseconds + 1000;
			Media.Position = new TimeSpan(0, 0, 0, 0, Convert.ToInt32((p > Position.Maximum) ? Position.Maximum : p));
			MediaTick(sender, args);
		}
		
		/// <summary>
		/// The button content must be a Grid with two children: child 1 is shown when on and child
		/// 0 when off. Tag holds the tooltip text that ShowTooltip reads. The visible tooltip is
		/// updated and re-centred immediately because its width changes with the text.
		/// </summary>
		private void ToggleIcon(object sender, bool on, string tooltip) {
			var b = sender as ButtonBase;
			var c = b.Content as Grid;
			c.Children[on?1:0].Visibility = Visibility.Visible;
			c.Children[on?0:1].Visibility = Visibility.Collapsed;
			b.Tag = tooltip;
			TooltipText.Text = b.Tag as string;
			PositionTooltip();
		}
		
		/// <summary>
		/// Adds the key or overwrites it in application settings. Isolated storage errors are
		/// ignored so the toggle still takes effect on screen.
		/// </summary>
		private void ToggleSetting(string setting, bool on) {
			try {
				IsolatedStorageSettings ss = IsolatedStorageSettings.ApplicationSettings;
				if (ss.Contains(setting)) ss[setting] = on;
				else ss.Add(setting, on);
			} catch (IsolatedStorageException) {}
		}
		
		private void ToggleCaptions(bool on) {
			Captions.Visibility = (on) ? Visibility.Visible : Visibility.Collapsed;
			ToggleIcon(CaptionsToggle, on, "Turn " + ((on) ? "Off" : "On") + " Captions");
			ToggleSetting("Captions", on);
		}
		private void CaptionsOn(object sender, RoutedEventArgs args) {
			ToggleCaptions(true);
		}
		
		private void CaptionsOff(object sender, RoutedEventArgs args) {
			ToggleCaptions(false);
		}
		
		private void MuteOn(object sender, RoutedEventArgs args) {
			Media.IsMuted = true;
			ToggleIcon(sender, true, "Unmute Volume");
			ToggleSetting("Mute", true);
		}
		
		private void MuteOff(object sender, RoutedEventArgs args) {
			Media.IsMuted = false;
			ToggleIcon(sender, false, "Mute Volume");
			ToggleSetting("Mute", false);
		}
		
		/// <summary>
		/// OnResize is called directly because the layout depends on IsFullScreen, which has just
		/// changed.
		/// </summary>
		private void ToggleFullscreen(bool on) {
			Application.Current.Host.Content.IsFullScreen = on;
			ToggleIcon(FullscreenToggle, on, ((on) ? "Exit" : "Enter") + " Fullscreen");
			OnResize();
		}
		
		private void FullscreenOn(object sender, RoutedEventArgs args) {
			ToggleFullscreen(true);
		}
		
		/// <summary>
		/// Also hides the controls after leaving fullscreen.
		/// </summary>
		private void FullscreenOff(object sender, RoutedEventArgs args) {
			ToggleFullscreen(false);
			HideControls(sender, args);
		}
		
		/// <summary>
		/// Keeps the toggle's checked state in step when fullscreen changes by means other than
		/// this button.
		/// </summary>
		private void FullscreenChanged(object sender, EventArgs args) {
			FullscreenToggle.IsChecked = Application.Current.Host.Content.IsFullScreen;
		}
		
		private void WindowResize(object sender, EventArgs args) {
			OnResize();
		}
		
		/// <summary>
		/// Sets the container width from the aspect ratio and the unscaled layout height; any
		/// difference from the layout width becomes letterboxing. The &amp;&amp; binds before ||,
		/// so the large scale applies with LargeUI, in fullscreen, or when the window is both wider
		/// than 640 and taller than 480. Example: height 720 at scale 2 gives max 360, and a 16:9
		/// ratio gives width 640. Outside fullscreen with Overscan 0, the margin is left as it was.
		/// </summary>
		private void MediaResize() {
			var window    = Application.Current.Host.Content;
			var largeFull = (LargeUI || window.IsFullScreen || window.ActualWidth > 640 && window.ActualHeight > 480);
			var scale     = (largeFull) ? 2 : 1;
			var ar        = (AspectRatio > 0) ? AspectRatio : 1d * Media.NaturalVideoWidth / Media.NaturalVideoHeight;
			var max       = LayoutRoot.Height / scale; // letterbox if not same ratio as video
			var w         = (MediaContainer.Width = ar * max);
			double x, y;
			if (window.IsFullScreen) {
				Media.Margin = new Thickness(0);
			} else if (Overscan > 0) {
				x = Math.Floor(-1 * Overscan * w);
				y = Math.Floor(-1 * Overscan * max);
				Media.Margin = new Thickness(x, y, x, y);
			}
		}
		
		/// <summary>
		/// Sizes everything from the host window. The layout is divided by ZoomFactor (1 in
		/// fullscreen) so browser zoom does not enlarge it. Row and column 0 take 1/scale of the
		/// size while MediaRoot is render-scaled by scale, so content laid out at half size fills
		/// the window at scale 2. Control widths are 22 px per scale step.
		/// </summary>
		public void OnResize() {
			var window    = Application.Current.Host.Content;
			var largeFull = (LargeUI || window.IsFullScreen || window.ActualWidth > 640 && window.ActualHeight > 480);
			var scale     = (largeFull) ? 2 : 1;
			int captionP  = (window.IsFullScreen) ? 0 : 1; // captionbar padding
			var zoom      = (window.IsFullScreen) ? 1d : window.ZoomFactor;
			LayoutRoot.Width  = window.ActualWidth  / zoom;
			LayoutRoot.Height = window.ActualHeight / zoom;
			LayoutRoot.ColumnDefinitions[0].Width = new GridLength(LayoutRoot.Width / scale);
			LayoutRoot.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
			LayoutRoot.RowDefinitions[0].Height   = new GridLength(LayoutRoot.Height / scale);
			LayoutRoot.RowDefinitions[1].Height   = new GridLength(1, GridUnitType.Star);
			HideTooltip(FullscreenToggle, null);
			if (Media.NaturalVideoHeight > 0) MediaResize();
			MediaRoot.RowDefinitions[1].Height = new GridLength(25 - scale);
			
			// Caption font size is height/(scale*40)+6. For example, 480 px at scale 1 gives 18,
			// and 1080 px at scale 2 gives 19.5.
			var captionHeight = LayoutRoot.Height / (scale * 40) + 6;
			StatusText.FontSize  = captionHeight;
			CaptionText.FontSize = captionHeight;
			OverlayText.FontSize = captionHeight;
			EndText.FontSize     = captionHeight * 2;
			
			(MediaRoot.RenderTransform as ScaleTransform).ScaleX = scale;
			(MediaRoot.RenderTransform as ScaleTransform).ScaleY = scale;
			
			// Column 11 is resized only when its width is already positive, so a hidden column
			// stays hidden.
			Controls.RowDefinitions[2].Height = new GridLength(scale * 22);
			Controls.RowDefinitions[3].Height = new GridLength(captionP);
			Controls.ColumnDefinitions[0].Width = new GridLength(captionP);
			Controls.ColumnDefinitions[1].Width = new GridLength(scale * 22);
			Controls.ColumnDefinitions[3].Width = new GridLength(scale * 22);
			if (Controls.ColumnDefinitions[11].Width.Value > 0) Controls.ColumnDefinitions[11].Width = new GridLength(scale * 22);
			Controls.ColumnDefinitions[13].Width = new GridLength(scale * 22);
			Controls.ColumnDefinitions[15].Width = new GridLength(scale * 22);
			Controls.ColumnDefinitions[16].Width = new GridLength(captionP);
			HideTooltip(FullscreenToggle, null);
			
			(((PlayPauseButton.Content as Grid).Children[0] as Rectangle).Fill.Transform as TranslateTransform).Y = (1-scale) * 22;
			(((PlayPauseButton.Content as Grid).Children[1] as Rectangle).Fill.Transform as TranslateTransform).Y = (1-scale) * 22;
			((StopButton.Content      as Rectangle).Fill.Transform as TranslateTransform).Y = (1-scale) * 22;
			((ForwardButton.Content   as Rectangle).Fill.Transform as TranslateTransform).Y = (1-scale) * 22;
			((BackwardButton.Content  as Rectangle).Fill.Transform as TranslateTransform).Y = (1-scale) * 22;
			(((CaptionsToggle.Content as Grid).Children[0] as Rectangle).Fill.Transform as TranslateTransform).Y = (1-scale) * 22;
			(((CaptionsToggle.Content as Grid).Children[1] as Rectangle).Fill.Transform as TranslateTransform).Y = (1-scale) * 22;
			(((MuteToggle.Content as Grid).Children[0] as Rectangle).Fill.Transform as TranslateTransform).Y = (1-scale) * 22;
			(((MuteToggle.Content as Grid).Children[1] as Rectangle).Fill.Transform as TranslateTransform).Y = (1-scale) * 22;
			(((FullscreenToggle.Content as Grid).Children[0] as Rectangle).Fill.Transform as TranslateTransform).Y = (1-scale) * 22;
			(((FullscreenToggle.Content as Grid).Children[1] as Rectangle).Fill.Transform as TranslateTransform).Y = (1-scale) * 22;
			
			// The icon rows above move each icon's image fill up by 22 px at scale 2 and not at
			// all at scale 1.
			Position.Margin = new Thickness(scale * 5, 0, scale * 5, 0);
			
			Tooltip.Padding = new Thickness(scale * 8);
			Tooltip.CornerRadius = new CornerRadius(scale * 8);
			(Tooltip.Child as TextBlock).FontSize = scale * 12;
			Canvas.SetTop(Tooltip, scale * -32 - 1);
			
			Canvas.SetTop(Volume, -scale * 110);
			Volume.Width  = scale * 22 + 2;
			Volume.Height = scale * 110;
			(Volume.Children[0] as Rectangle).Width = scale * 22 + 2;
			(Volume.Children[0] as Rectangle).Height = scale * 110 - 1;
			(Volume.Children[1] as PositionSlider).Width = scale * 22;
			(Volume.Children[1] as PositionSlider).Height = scale * 100;
			(Volume.Children[1] as PositionSlider).Margin = new Thickness(1, scale * 5, 1, scale * 5-1);
		}
		
		/// <summary>
		/// Does nothing unless ControlsEnabled. In fullscreen the fullscreen storyboard is
		/// restarted. In a window, an already opaque panel returns early, so enabling and
		/// refocusing are not repeated. Children that are not Controls fail the cast, and the
		/// exception is caught.
		/// </summary>
		private void ShowControls(object sender, RoutedEventArgs args) {
			if (ControlsEnabled) {
				FullscreenControlsStoryboard.Stop();
				LayoutRoot.Cursor = Cursors.Arrow;
				if (Application.Current.Host.Content.IsFullScreen) {
					FullscreenControlsStoryboard.Begin();
				} else {
					if (Controls.Opacity == 1) return;
					ControlsStoryboard.Stop();
					Controls.Opacity = 1;
					Controls.Visibility = Visibility.Visible;
				}
				foreach (UIElement child in Controls.Children) {try { (child as Control).IsEnabled = true; } catch (Exception) {}}
				if (Focused != null) (Focused as Control).Focus();
			}
		}
		
		/// <summary>
		/// Records the focused element before the children are disabled, so ShowControls can
		/// restore it.
		/// </summary>
		private void HideControls(object sender, RoutedEventArgs args) {
			if (Application.Current.Host.Content.IsFullScreen) {
				FullscreenControlsStoryboard.Begin();
			} else {
				ControlsStoryboard.Begin();
			}
			Focused = FocusManager.GetFocusedElement();
			foreach (UIElement child in Controls.Children) {try { (child as Control).IsEnabled = false; } catch (Exception) {}}
		}
		
		/// <summary>
		/// Cancels any fade and shows the volume panel. A tooltip is shown only when the sender's
		/// ToString text differs from the panel's.
		/// </summary>
		private void ShowVolume(object sender, MouseEventArgs args) {
			VolumeStoryboard.Stop();
			Volume.Opacity = 1;
			Volume.Visibility = Visibility.Visible;
			if (sender.ToString() != Volume.ToString()) ShowTooltip(sender, args);
		}
		
		private void HideVolume(object sender, MouseEventArgs args) {
			VolumeStoryboard.Begin();
			if (sender.ToString() != Volume.ToString()) HideTooltip(sender, args);
		}
		
		private void ShowTooltip(object sender, MouseEventArgs args) {
			TooltipStoryboard.Begin();
			TooltipText.Text = (sender as Control).Tag as string;
			MoveTooltip(sender, args);
		}
		
		private void HideTooltip(object sender, RoutedEventArgs args) {
			TooltipStoryboard.Stop();
			Tooltip.Visibility = Visibility.Collapsed;
		}
		
		/// <summary>
		/// Args may be null, in which case the last stored point is reused. While the timer is
		/// stopped (paused or seeking), MediaTick is not refreshing the time text, so it is rebuilt
		/// here. " / " marks that text, and splitting on '.' drops fractional seconds: 83.5 s
		/// becomes "00:01:23".
		/// </summary>
		private void MoveTooltip(object sender, MouseEventArgs args) {
			if (args != null) p = args.GetPosition(LayoutRoot); // if sender != args.OriginalSource, args would be null, and its position irrelevant
			PositionTooltip();
			if (!mediaTimer.IsEnabled && TooltipText.Text.Contains(" / ")) { // displaying time remaining
				Position.Tag = TimeSpan.FromMilliseconds(Position.Value - Position.Minimum).ToString().Split('.')[0] + " / " +
				               TimeSpan.FromMilliseconds(Position.Maximum - Position.Minimum).ToString().Split('.')[0];
				TooltipText.Text = Position.Tag as string;
			}
		}
		
		/// <summary>
		/// Centres the tooltip on p.X and keeps it 1 px inside each edge. Example: a width of 100
		/// and X of 20 gives -30, which is clamped to 1.
		/// </summary>
		private void PositionTooltip() {
			int scale = (Application.Current.Host.Content.IsFullScreen || Application.Current.Host.Content.ActualWidth > 720) ? 2 : 1;
			double width = TooltipText.ActualWidth + 16 * scale;
			double x = Math.Floor( Math.Max(1, Math.Min(p.X - width / 2, LayoutRoot.ActualWidth - width - 1)) );
			Canvas.SetLeft(Tooltip, x);
		}
		
		/// <summary>
		/// Relative sources resolve against the application's own URL through ToUri.
		/// </summary>
		public void LoadImage(string source) {
			log(source);
			Image.Source = new BitmapImage(ToUri(source));
		}
		/// <summary>
		/// Clears both sources, hides and disables the controls, and shows the loading indicator
		/// before choosing a path. Endings are checked in order. "/manifest" or ".csm" goes
		/// straight to Smooth Streaming. ".ism" fetches the source plus "f" with a unique guid
		/// query, and ManifestRead expects a URL in reply. ".playlist" is read by PlaylistRead. Out
		/// of browser, files are cached in a folder under My Videos. Otherwise ".xap" is swapped
		/// for ".wvx".
		/// </summary>
		public void LoadMedia(string source) {
			log(source);
			Source = source;
			Media.Source = null;
			Media.SmoothStreamingSource = null;
			Controls.Visibility = Visibility.Collapsed;
			ControlsEnabled = false;
			Loading.Visibility = Visibility.Visible;
			if (source.EndsWith("/manifest") || source.EndsWith(".csm")) {
				Media.SmoothStreamingSource = ToUri(source);
			} else if (source.EndsWith(".ism")) {
				WebClient wc = new WebClient();
				wc.DownloadStringCompleted += ManifestRead;
				wc.DownloadStringAsync(ToUri(source + "f?_guid=" + Guid.NewGuid().ToString()));
			} else if (source.EndsWith(".playlist")) {
				WebClient wc = new WebClient();
				wc.DownloadStringCompleted += PlaylistRead;
				wc.DownloadStringAsync(ToUri(source));
			} else if (Application.Current.IsRunningOutOfBrowser) {
				var mediaPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "PrinoLin");
				if (source.StartsWith(mediaPath)) {
					Media.SetSource(File.OpenRead(source));
				} else {
					if (!Directory.Exists(mediaPath)) Directory.CreateDirectory(mediaPath);
					string file = source.Substring(source.LastIndexOf("/") + 1);
					int q       = file.IndexOf("?");
					if (q > -1) file = file.Substring(0, q);
					mediaPath   = System.IO.Path.Combine(mediaPath, file);
					if (File.Exists(mediaPath)) {
						LoadMedia(mediaPath);
					} else {
						WebClient wc = new WebClient();
						wc.DownloadProgressChanged += DownloadProgress;
						wc.OpenReadCompleted += DownloadComplete;
						// The target path travels as UserState so DownloadComplete knows where to
						// write.
						wc.OpenReadAsync(ToUri(source), mediaPath);
						LoadingProgress.IsIndeterminate = false;
						LoadingProgress.Minimum = 0;
						LoadingProgress.Maximum = 100;
						Overlay.Visibility = Visibility.Visible;
						OverlayText.Text = "Downloading...";
					}
				}
				Media.SetPlaybackRate(1);
			} else {
				Media.Source = ToUri(source.Replace(".xap", ".wvx"));
			}
		}
		
		/// <summary>
		/// Absolute URIs are taken as they are; anything else resolves against the application's
		/// own source URL.
		/// </summary>
		private Uri ToUri(string source) {
			return (Uri.IsWellFormedUriString(source, UriKind.Absolute)) ?
				new Uri(source) :
				new Uri(Application.Current.Host.Source, source);
		}
		
		/// <summary>
		/// A download error counts as an empty reply and falls to the failure branch with a generic
		/// message. A reply starting with "http" becomes the Smooth Streaming source. A reply
		/// containing "logged in" shows "/video/login.do" on the source's host in the embedded
		/// browser. Any other text is shown and sent to the page as an error with code 0.
		/// </summary>
		private void ManifestRead(object sender, DownloadStringCompletedEventArgs args) {
			var result = args.Error == null ? args.Result.Trim() : "";
			if (result.StartsWith("http")) {
				log(args.Result);
				Media.SmoothStreamingSource = ToUri(args.Result);
			} else if (result.Contains("logged in")) {
				WebBrowser.Source = new Uri(ToUri(Source), "/video/login.do");
				WebBrowser.Visibility = Visibility.Visible;
				WebBrowser.LoadCompleted += WebBrowserLoaded;
			} else {
				var error = result.Length > 0 ? result : "Failed to Load Video";
				log(error);
				UpdateStatus(error);
				Loading.Visibility = Controls.Visibility = Visibility.Collapsed;
                ControlsEnabled = false;
				ThrowSilverlightError(sender, "MediaError", 0, error);
			}
		}
		
		/// <summary>
		/// Caps the video tracks selected from the manifest. In preview mode a positive preview cap
		/// replaces a zero cap or takes the lower value: 1500000 and 800000 give 800000. This local
		/// bitrate is separate from the field that DowngradeStream uses.
		/// </summary>
		private void ManifestReady(object sender, EventArgs args) {
			var bitrate = (double) App.getProperty("video.bitrate");
			if (Preview) {
				var previewBitrate = (double) App.getProperty("preview.bitrate");
				if (previewBitrate > 0) bitrate = (bitrate == 0 ? previewBitrate : Math.Min(bitrate, previewBitrate));
			}
			foreach (var segment in Media.ManifestInfo.Segments) {
				foreach (var stream in segment.AvailableStreams) {

					var tracks  = stream.AvailableTracks.ToList();
					// Out of browser, every stream keeps only its highest-bitrate tracks.
					if (Application.Current.IsRunningOutOfBrowser) {
						var maxbitrate = tracks.Max(ti => ti.Bitrate);
						tracks     = tracks.Where(ti => ti.Bitrate == maxbitrate).ToList();
						stream.SelectTracks(tracks, false);
					}
					
					if (stream.Type == MediaStreamType.Video) {
						if (bitrate > 0) stream.SelectTracks(stream.AvailableTracks.Where(ti => ti.Bitrate <= bitrate).ToList(), false);
						// Display dimensions from the manifest override the natural size when
						// MediaResize computes the ratio.
						if (stream.Attributes.ContainsKey("DisplayWidth")) {
							log("DisplayWidth: " + stream.Attributes["DisplayWidth"]);
							log("DisplayHeight: " + stream.Attributes["DisplayHeight"]);
							AspectRatio = Convert.ToDouble(stream.Attributes["DisplayWidth"]) / Convert.ToDouble(stream.Attributes["DisplayHeight"]);
						}
					}
				}
			}
		}
		
		
		private void PlaylistRead(object sender, DownloadStringCompletedEventArgs args) {
			// One media source a line; the first one is played.
			var sources = args.Result.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
			// Blank lines are dropped. An empty list loads nothing, and the loading indicator
			// stays up.
			if (sources.Length > 0) LoadMedia(sources[0].Trim());
		}
		
		private void WebBrowserLoaded(object sender, NavigationEventArgs args) {
			
		}
		
		/// <summary>
		/// Text reads like "Downloading... 5000/20000" in bytes.
		/// </summary>
		private void DownloadProgress(object sender, DownloadProgressChangedEventArgs args) {
			LoadingProgress.Value = args.ProgressPercentage;
			OverlayText.Text = "Downloading... " + args.BytesReceived + "/" + args.TotalBytesToReceive;
		}
		/// <summary>
		/// On error nothing is written and the status reports failure. Otherwise the stream is
		/// copied to the cache path and LoadMedia reopens it from disk.
		/// </summary>
		private void DownloadComplete(object sender, OpenReadCompletedEventArgs args) {
			LoadingProgress.Visibility = Visibility.Collapsed;
			Overlay.Visibility = Visibility.Collapsed;
			var mediaPath = args.UserState as string;
			if (args.Error != null) {
				log(args.Error);
				UpdateStatus("Failed to Load Video");
				Loading.Visibility = Visibility.Collapsed;
				return;
			}
			using (var result = args.Result)
			using (var stream = File.Create(mediaPath)) {
				result.CopyTo(stream);
			}
			LoadMedia(mediaPath);
		}
		
		/// <summary>
		/// Seeks to StartPosition + MediaPosition only when that lies strictly inside the media's
		/// range, so 0 at a media start of 0 causes no seek. It sets the slider range, recreates
		/// the tick timer, prepares the buffering watchdog for progressive media, requests captions
		/// if enabled, and finally enables the controls.
		/// </summary>
		private void MediaOpened(object sender, RoutedEventArgs args) {
			log("Opened");
			MediaResize();
			var position = StartPosition + MediaPosition;
			if (position > Media.StartPosition.TotalMilliseconds && position < Media.EndPosition.TotalMilliseconds) {
				Media.Position = TimeSpan.FromMilliseconds(position);
			}
			if (Preview) {
				// Without full-preview permission, the window is half the length, clamped by
				// positive min/max properties and never longer than the media. Example: 600000 ms
				// gives 300000, and a max of 120000 makes it 120000.
				if (!App.checkPermissions("preview.linear.full")) {
					Duration = Media.NaturalDuration.TimeSpan.TotalMilliseconds * 0.5;
					double min = (double) App.getProperty("preview.duration.min");
					double max = (double) App.getProperty("preview.duration.max");
					if (min > 0) Duration = Math.Max(Duration, min);
					if (max > 0) Duration = Math.Min(Duration, max);
					Duration = Math.Min(Duration, Media.NaturalDuration.TimeSpan.TotalMilliseconds);
				}
				OverlayText.Text = App.getMessage("video.preview.overlay");
				if (OverlayText.Text != "") Overlay.Visibility = Visibility.Visible;
			} else {
                Overlay.Visibility = Visibility.Collapsed;
			}
			ToggleIcon(PlayPauseButton, Media.AutoPlay, Media.AutoPlay ? "Pause" : "Play");
			Position.Minimum = StartPosition > 0 ? StartPosition : Media.StartPosition.TotalMilliseconds;
			Position.Maximum = Duration > 0 ? StartPosition + Duration : Media.EndPosition.TotalMilliseconds;

			mediaTimer.Stop();
			// A fresh timer replaces the old one so its Tick handler is attached exactly once.
			mediaTimer = new DispatcherTimer();
			mediaTimer.Tick += MediaTick;
			mediaTimer.Interval = new TimeSpan(0, 0, 0, 0, 100);
			if (Media.AutoPlay) mediaTimer.Start();
			MediaTick(sender, args);
			
			if (bufferingTimer != null) bufferingTimer.Stop();
			if (Media.SmoothStreamingSource == null) {
				bufferingTimer = new DispatcherTimer();
				bufferingTimer.Tick += DowngradeStream;
				bufferingTimer.Interval = new TimeSpan(0, 0, 0, 0, 5000);
			}

			if (App.isProperty("video.showCaptions")) { // read caption file
				WebClient wc = new WebClient();
				wc.DownloadStringCompleted += MarkersRead;
				// A file played from the cache was opened with SetSource, so its path stands for it.
				var src = (Media.Source == null ? Media.SmoothStreamingSource ?? new Uri(Source) : Media.Source).ToString().Split('?')[0];
				wc.DownloadStringAsync(new Uri(Regex.Replace(src, ".[a-z0-9]+$", ".smi?_guid=" + Guid.NewGuid().ToString()), UriKind.RelativeOrAbsolute));
			}

			ControlsEnabled = true;
			ShowControls(sender, args);
		}
		
		private void DownloadTrackChanged(object sender, TrackChangedEventArgs args) {
			log(args.NewTrack.Bitrate);
		}

		/// <summary>
		/// Reads a SAMI caption file into timeline markers. A style class whose lang equals Locale
		/// wins at once. A lang equal to the first two letters of Locale is kept, but the search
		/// goes on for an exact match. If styles declare languages and none match, no captions are
		/// added. Each sync adds at most one marker: the first paragraph with the chosen class.
		/// Errors are only logged.
		/// </summary>
		private void MarkersRead(object sender, DownloadStringCompletedEventArgs args) {
			try {
				RegexOptions opts = RegexOptions.Multiline | RegexOptions.IgnoreCase;
				Match       match;
				Regex       bodyEx    = new Regex(@"<body[^>]*>([\s\S]*?)</body>", opts);
				Regex       styleEx   = new Regex(@"<style[^>]*>([\s\S]*?)</style>", opts);
				Regex       styleExEx = new Regex(@"\.([^\s]+)\s*{[^}]*lang:\s*([^;]*);[^}]*}", opts); // match.Groups[2] = "en-US"; match.Groups[1] = "CC1";
				Regex       syncEx    = new Regex(@"<sync\s*start=""?(\d+)""?>([\s\S]*?)</sync>", opts);
				Regex       pEx       = new Regex(@"<p[^>]*(?:\s*class=""?([^"">]+)""?)[^>]*>((?:.(?!</?p|$))*[^<]?)", opts);
				Regex       brEx      = new Regex(@"<br/?>", opts);
				Regex       tagEx     = new Regex(@"<[^>]*>", opts);
				string      cc        = "";
				string      styles    = styleEx.Match(args.Result).Groups[1].Value;
				var         ccs       = styleExEx.Matches(styles);
				if (ccs.Count > 0) {
					foreach (Match m in ccs) {
						log(m.Groups[2].Value.ToLower() + " == " + Locale.ToLower() + "? " + (m.Groups[2].Value.ToLower() == Locale.ToLower()));
						if (m.Groups[2].Value.ToLower() == Locale.ToLower()) {
							cc = m.Groups[1].Value;
							break;
						}
						log(m.Groups[2].Value.ToLower() + " == " + Locale.ToLower().Substring(0, 2) + "? " + (m.Groups[2].Value.ToLower() == Locale.ToLower().Substring(0, 2)));
						if (m.Groups[2].Value.ToLower() == Locale.ToLower().Substring(0, 2)) {
							cc = m.Groups[1].Value;
						}
					}
					if (cc == "") return; // don't show CC if matching locale not found
				}
				string body  = bodyEx.Match(args.Result).Groups[1].Value;
				var    syncs = syncEx.Matches(body);
				if (syncs.Count > 0) {
					foreach (Match sync in syncs) {
						var ps = pEx.Matches(sync.Groups[2].Value);
						foreach (Match p in ps) {
							if (p.Groups[1].Value == cc) { // class = cc
								TimelineMarker marker = new TimelineMarker();
								marker.Type = "CC";
								// Line breaks become spaces, entities are decoded, <br> tags
								// become newlines, and other tags are stripped.
								marker.Text = tagEx.Replace(brEx.Replace(HttpUtility.HtmlDecode(p.Groups[2].Value.Replace("\r\n", " ")), "\n"), "").Trim();
								marker.Time = new TimeSpan(0, 0, 0, 0, Convert.ToInt32(sync.Groups[1].Value));
								Media.Markers.Add(marker);
								break;
							}
						}
					}
					// Once any sync block exists, the caption toggle column is revealed and the
					// overlay moves to the top.
					Controls.ColumnDefinitions[6].Width = new GridLength(1);
					Controls.ColumnDefinitions[7].Width = new GridLength(Application.Current.Host.Content.IsFullScreen ? 44 : 22);
					CaptionsToggle.Visibility = Visibility.Visible;
					Overlay.VerticalAlignment = VerticalAlignment.Top;
				}
			} catch (Exception e) { log("Error reading markers: " + e.Message + e.StackTrace); }
		}
		
		/// <summary>
		/// A caption marker with empty text hides the caption box through its opacity instead of
		/// showing a blank one.
		/// </summary>
		private void MarkerReached(object sender, TimelineMarkerRoutedEventArgs args) {
			var marker = args.Marker;
			log(marker.Time + " " + marker.Type + " " + marker.Text);
			if (marker.Type == "CC") {
				Captions.Opacity = (marker.Text == "") ? 0 : 1;
				CaptionText.Text = marker.Text;
			}
		}
		
		/// <summary>
		/// A position more than one second before the slider minimum jumps to the minimum, which
		/// keeps playback inside the window. Example: minimum 10000, maximum 70000 and position
		/// 25000 give "00:00:15 / 00:01:00", and 15000 and 60000 are sent to the page. Reaching the
		/// maximum ends playback. Timer ticks pass EventArgs, so the cast gives null there.
		/// </summary>
		private void MediaTick(object sender, EventArgs args) {
			log(Media.Position.TotalMilliseconds + " / " + (Position.Minimum > 0 ? Position.Minimum + "-" : "") + Position.Maximum);
			if (Media.Position.TotalMilliseconds < Position.Minimum - 1000) Media.Position = new TimeSpan(0, 0, 0, 0, Convert.ToInt32(Position.Minimum));
			Position.Value = Media.Position.TotalMilliseconds;
			var r = Position.Value - Position.Minimum;
			var o = Position.Maximum - Position.Minimum;
			Position.Tag = TimeSpan.FromMilliseconds(r).ToString().Split('.')[0] + " / " + TimeSpan.FromMilliseconds(o).ToString().Split('.')[0];
			if (TooltipText.Text.Contains(" / ")) TooltipText.Text = Position.Tag as string; // displaying time remaining
			invoke("onSilverlightMediaTick", new object[] { r, o });
			if (Media.Position.TotalMilliseconds >= Position.Maximum) MediaEnded(sender, args as RoutedEventArgs);
		}
		
		/// <summary>
		/// If end text remains after the preview fallback, blurs the video and disables the
		/// controls behind the end screen.
		/// </summary>
		private void MediaEnded(object sender, RoutedEventArgs args) {
			MediaStop(sender, args);
			EndText.Text = EndScreenText;
			if (EndText.Text == "" && Preview) EndText.Text = App.getMessage("video.preview.endscreen");
			if (EndText.Text != "") {
				EndScreen.Visibility = Visibility.Visible;
				EndScreen.Opacity = 1;
				MediaRoot.Effect = new BlurEffect();
				Controls.Visibility = Visibility.Collapsed;
				ControlsEnabled = false;
			}
			invoke("onSilverlightMediaEnded");
		}
		
		/// <summary>
		/// Takes the first four characters of the exception message as the code and the text from
		/// index 5 on as the message; codes starting with "6" are reported as a DRM licensing
		/// failure.
		/// </summary>
		private void MediaFailed(object sender, ExceptionRoutedEventArgs args) {
			log(args.ErrorException);
			var type    = args.ErrorException.Message.Substring(0, 4);
			var message = args.ErrorException.Message.Substring(5);
			UpdateStatus(type.StartsWith("6") ? "DRM Licensing Failed" : "Media Failed");
			Loading.Visibility = Controls.Visibility = Visibility.Collapsed;
            ControlsEnabled = false;
			ThrowSilverlightError(sender, "MediaFailed", type, message);
		}
		
		private void SmoothStreamingErrorOccurred(object sender, SmoothStreamingErrorEventArgs args) {
			log(args.ErrorCode + ": " + args.ErrorMessage);
			UpdateStatus             ("Smooth Streaming Failed");
			Loading.Visibility = Controls.Visibility = Visibility.Collapsed;
            ControlsEnabled = false;
			ThrowSilverlightError(sender, "SmoothStreamingError", args.ErrorCode, args.ErrorMessage);
		}
		
		/// <summary>
		/// Hides the poster and spinner, then shows them again for the opening and licence states.
		/// Stopped shows only the poster, and buffering is left to BufferingProgressChanged. Any
		/// other state fades a showing status for Smooth Streaming; for progressive media it
		/// flashes the state name and clears the buffering blur.
		/// </summary>
		private void CurrentStateChanged(object sender, RoutedEventArgs args) {
			log(Media.CurrentState);
			ImageContainer.Visibility = Visibility.Collapsed;
			Loading.Visibility = Visibility.Collapsed;
			switch (Media.CurrentState) {
			case SmoothStreamingMediaElementState.Opening          :
			case SmoothStreamingMediaElementState.Individualizing  :
			case SmoothStreamingMediaElementState.AcquiringLicense :
				ImageContainer.Visibility = Visibility.Visible;
				Loading.Visibility = Visibility.Visible;
				break;
			case SmoothStreamingMediaElementState.Stopped     :
				StatusStoryboard.Stop();
				ImageContainer.Visibility = Visibility.Visible;
				break;
			case SmoothStreamingMediaElementState.Buffering   :
				break;
			default:
				if (Media.SmoothStreamingSource != null) {
					if (Status.Opacity == 1) StatusStoryboard.Begin();
				} else {
					StatusStoryboard.Stop();
					StatusText.Text = Media.CurrentState.ToString();
					StatusStoryboard.Begin();
					Media.Effect = null;
				}
				break;
			}
		}

		/// <summary>
		/// Applies only to progressive media. It starts the 5 s watchdog once buffering begins and
		/// stops it at 100%. While buffering it shows a rounded percentage (0.374 gives "Buffering
		/// 37%") and blurs the video.
		/// </summary>
		private void BufferingProgressChanged(object sender, RoutedEventArgs args) {
			if (Media.SmoothStreamingSource != null) return;
			if (Media.BufferingProgress > 0 && !bufferingTimer.IsEnabled) {
				bufferingTimer.Start();
			}
			if (Media.BufferingProgress == 1 && bufferingTimer.IsEnabled) {
				bufferingTimer.Stop();
			}
			if (Media.CurrentState == SmoothStreamingMediaElementState.Buffering) {
				UpdateStatus("Buffering " + (Math.Round(Media.BufferingProgress * 100)) + "%");
				Media.Effect = new BlurEffect();
			} else {
				Status.Visibility = Visibility.Collapsed;
				Status.Opacity = 0;
				Media.Effect = null;
			}
		}

		private void DowngradeStream(object sender, EventArgs args) { // using Timeout rather than BufferingProgress, which glitches
			// Stops both timers and records the position relative to StartPosition, so MediaOpened
			// resumes there with new timers. The query on the same file is replaced, for example
			// "clip.wmv?WMBitrate=750000".
			if (Media.BufferingProgress < 0.5 && bitrate > 250) {
				bufferingTimer.Stop();
				mediaTimer.Stop();
				bitrate -= 250;
				MediaPosition = Convert.ToInt32(Media.Position.TotalMilliseconds) - StartPosition;
				var newSource = Media.Source.ToString().Split('?')[0] + "?WMBitrate=" + bitrate + "000";
				log(newSource);
				Media.Source = Regex.IsMatch(newSource, "^[a-zA-z]://") ? new Uri(newSource) : new Uri(Application.Current.Host.Source, newSource);
			}
		}

		/// <summary>
		/// Stopping the timer marks a user seek, so ticks stop overwriting the slider while it is
		/// dragged.
		/// </summary>
		private void PositionChanging(object sender, EventArgs args) {
			mediaTimer.Stop();
		}
		
		/// <summary>
		/// Seeks only while the timer is stopped and restarts the timer only if playing. The
		/// caption is hidden because the last marker may no longer match the new position.
		/// </summary>
		private void PositionChanged(object sender, EventArgs args) {
			if (!mediaTimer.IsEnabled) {
				Media.Position = new TimeSpan(0, 0, 0, 0, Convert.ToInt32(Position.Value));
				if (Media.CurrentState == SmoothStreamingMediaElementState.Playing) mediaTimer.Start();
				MediaTick(sender, args);
				Captions.Opacity = 0;
			}
		}
		
		/// <summary>
		/// Saves the volume to settings; any exception is ignored.
		/// </summary>
		private void VolumeChanged(object sender, EventArgs args) {
			try {
				IsolatedStorageSettings ss = IsolatedStorageSettings.ApplicationSettings;
				if (ss.Contains("Volume")) ss["Volume"] = Media.Volume;
				else ss.Add("Volume", Media.Volume);
			} catch {}
		}
		
		private void InstallClicked(object sender, EventArgs args) {
			Application.Current.Install();
		}
		
		private void UpdateClicked(object sender, EventArgs args) {
			Application.Current.MainWindow.Close();
		}
		
		/// <summary>
		/// Shows the install button and a prompt until the application reports that it is
		/// installed.
		/// </summary>
		public void UpdateInstallUI()
		{
			bool installed = (Application.Current.InstallState == InstallState.Installed);
			UpdateStatus(installed ? "Player Installed" : "Click to Install Player and Download Video");
			Install.Visibility = installed ? Visibility.Collapsed : Visibility.Visible;
		}
		
		/// <summary>
		/// Stops any running fade so the message stays fully visible.
		/// </summary>
		public void UpdateStatus(string message) {
			StatusStoryboard.Stop();
			StatusText.Text = message;
			Status.Visibility = Visibility.Visible;
			Status.Opacity = 1;
		}
		
		/// <summary>
		/// Passes the sender and a dictionary with type, code and message to the page's
		/// onSilverlightError.
		/// </summary>
		private void ThrowSilverlightError(object sender, object type, object code, object message) {
			var errorObject = new Dictionary<string, object>()
			{
				{ "errorType"   , type    },
				{ "errorCode"   , code    },
				{ "errorMessage", message }
			};
			invoke("onSilverlightError", new object[] { sender, errorObject });
		}
		
		private void log(object message) {
			(Application.Current as App).log(message);
		}

		/// <summary>
		/// Calls a global JavaScript function on the hosting page; any failure, such as a missing
		/// function, is swallowed.
		/// </summary>
		private void invoke(string name) {
			try { HtmlPage.Window.Invoke(name); } catch { }
		}
		
		private void invoke(string name, object[] args) {
			try { HtmlPage.Window.Invoke(name, args); } catch { }
		}
	}
}
