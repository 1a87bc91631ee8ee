// The part of Page that Silverlight's build generates from Page.xaml: a field for each named element.
namespace VideoPlayer {
	public partial class Page : System.Windows.Controls.UserControl {
		internal System.Windows.Controls.Grid LayoutRoot;
		internal System.Windows.Controls.Grid MediaRoot;
		internal System.Windows.Controls.Grid MediaContainer;
		internal Microsoft.Web.Media.SmoothStreaming.SmoothStreamingMediaElement Media;
		internal System.Windows.Controls.Grid ImageContainer;
		internal System.Windows.Controls.Image Image;
		internal System.Windows.Controls.Grid Loading;
		internal System.Windows.Controls.ProgressBar LoadingProgress;
		internal System.Windows.Controls.Border Overlay;
		internal System.Windows.Controls.TextBlock OverlayText;
		internal System.Windows.Controls.Border Captions;
		internal System.Windows.Controls.TextBlock CaptionText;
		internal System.Windows.Controls.Border Status;
		internal System.Windows.Controls.TextBlock StatusText;
		internal System.Windows.Controls.Grid EndScreen;
		internal System.Windows.Controls.TextBlock EndText;
		internal System.Windows.Controls.Grid Controls;
		internal System.Windows.Controls.Button PlayPauseButton;
		internal System.Windows.Controls.Primitives.ToggleButton CaptionsToggle;
		internal System.Windows.Controls.Primitives.ToggleButton MuteToggle;
		internal System.Windows.Controls.Primitives.ToggleButton FullscreenToggle;
		internal System.Windows.Controls.Button StopButton;
		internal System.Windows.Controls.Button ForwardButton;
		internal System.Windows.Controls.Button BackwardButton;
		internal VideoPlayer.PositionSlider Position;
		internal System.Windows.Controls.Grid Volume;
		internal System.Windows.Controls.Border Tooltip;
		internal System.Windows.Controls.TextBlock TooltipText;
		internal System.Windows.Controls.Button Install;
		internal System.Windows.Controls.Button UpdateAvailable;
		internal System.Windows.Controls.WebBrowser WebBrowser;
		internal System.Windows.Media.Animation.Storyboard ControlsStoryboard;
		internal System.Windows.Media.Animation.Storyboard FullscreenControlsStoryboard;
		internal System.Windows.Media.Animation.Storyboard VolumeStoryboard;
		internal System.Windows.Media.Animation.Storyboard TooltipStoryboard;
		internal System.Windows.Media.Animation.Storyboard StatusStoryboard;

		private bool _contentLoaded;

		public void InitializeComponent() {
			if (_contentLoaded) return;
			_contentLoaded = true;
			System.Windows.Application.LoadComponent(this, new System.Uri("/VideoPlayer;component/Page.xaml", System.UriKind.Relative));
			this.LayoutRoot = (System.Windows.Controls.Grid)this.FindName("LayoutRoot");
			this.MediaRoot = (System.Windows.Controls.Grid)this.FindName("MediaRoot");
			this.MediaContainer = (System.Windows.Controls.Grid)this.FindName("MediaContainer");
			this.Media = (Microsoft.Web.Media.SmoothStreaming.SmoothStreamingMediaElement)this.FindName("Media");
			this.ImageContainer = (System.Windows.Controls.Grid)this.FindName("ImageContainer");
			this.Image = (System.Windows.Controls.Image)this.FindName("Image");
			this.Loading = (System.Windows.Controls.Grid)this.FindName("Loading");
			this.LoadingProgress = (System.Windows.Controls.ProgressBar)this.FindName("LoadingProgress");
			this.Overlay = (System.Windows.Controls.Border)this.FindName("Overlay");
			this.OverlayText = (System.Windows.Controls.TextBlock)this.FindName("OverlayText");
			this.Captions = (System.Windows.Controls.Border)this.FindName("Captions");
			this.CaptionText = (System.Windows.Controls.TextBlock)this.FindName("CaptionText");
			this.Status = (System.Windows.Controls.Border)this.FindName("Status");
			this.StatusText = (System.Windows.Controls.TextBlock)this.FindName("StatusText");
			this.EndScreen = (System.Windows.Controls.Grid)this.FindName("EndScreen");
			this.EndText = (System.Windows.Controls.TextBlock)this.FindName("EndText");
			this.Controls = (System.Windows.Controls.Grid)this.FindName("Controls");
			this.PlayPauseButton = (System.Windows.Controls.Button)this.FindName("PlayPauseButton");
			this.CaptionsToggle = (System.Windows.Controls.Primitives.ToggleButton)this.FindName("CaptionsToggle");
			this.MuteToggle = (System.Windows.Controls.Primitives.ToggleButton)this.FindName("MuteToggle");
			this.FullscreenToggle = (System.Windows.Controls.Primitives.ToggleButton)this.FindName("FullscreenToggle");
			this.StopButton = (System.Windows.Controls.Button)this.FindName("StopButton");
			this.ForwardButton = (System.Windows.Controls.Button)this.FindName("ForwardButton");
			this.BackwardButton = (System.Windows.Controls.Button)this.FindName("BackwardButton");
			this.Position = (VideoPlayer.PositionSlider)this.FindName("Position");
			this.Volume = (System.Windows.Controls.Grid)this.FindName("Volume");
			this.Tooltip = (System.Windows.Controls.Border)this.FindName("Tooltip");
			this.TooltipText = (System.Windows.Controls.TextBlock)this.FindName("TooltipText");
			this.Install = (System.Windows.Controls.Button)this.FindName("Install");
			this.UpdateAvailable = (System.Windows.Controls.Button)this.FindName("UpdateAvailable");
			this.WebBrowser = (System.Windows.Controls.WebBrowser)this.FindName("WebBrowser");
			this.ControlsStoryboard = (System.Windows.Media.Animation.Storyboard)this.FindName("ControlsStoryboard");
			this.FullscreenControlsStoryboard = (System.Windows.Media.Animation.Storyboard)this.FindName("FullscreenControlsStoryboard");
			this.VolumeStoryboard = (System.Windows.Media.Animation.Storyboard)this.FindName("VolumeStoryboard");
			this.TooltipStoryboard = (System.Windows.Media.Animation.Storyboard)this.FindName("TooltipStoryboard");
			this.StatusStoryboard = (System.Windows.Media.Animation.Storyboard)this.FindName("StatusStoryboard");
		}
	}
}
