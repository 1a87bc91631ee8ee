using Android.App;
using Android.Content;
using Android.OS;
using Android.Content.Res;
using Android.Util;
using Android.Views;
using Android.Widget;
using System;
using Android.Media;


namespace VelnoTor.AldevanActivity
{
    [Activity(Label = "Video Player by VelnoTor")]
    [IntentFilter(new string[] { Intent.ActionView },Categories = new string[] {Intent.CategoryDefault },  DataMimeTypes = new string[] { "video/*" } )]
    public class AldevanVideoPlayerActivity : Android.App.Activity
    {
        public const string VIDEO_URI = "AldevanVideoPlayerActivity_VIDEO_URI";

        AldevanFragments.AldevanVideoPlayerFragment Player_NVPF;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Window features must be requested before SetContentView, or Android throws.
            RequestWindowFeature(WindowFeatures.NoTitle);
            SetContentView (Resource.Layout.aldevan_video_player_activity);

            // The fragment comes from the layout, so this lookup only works after SetContentView.
            Player_NVPF = (AldevanFragments.AldevanVideoPlayerFragment)FragmentManager.FindFragmentById(Resource.Id.NVPA_Player_NVPF);

            if (Intent != null)
            {
                 // The key is the one MainActivity uses when it puts the picked Uri in the extra.
                 var videoUri = (Android.Net.Uri)Intent.GetParcelableExtra(VIDEO_URI);
                 
                 if (videoUri != null)
                 {
                    Player_NVPF.LoadVideo(videoUri);
                 }
                else if(Intent.Action != null) 
                {
                    if(Intent.Action == Intent.ActionView)
                    {
                        Player_NVPF.LoadVideo(Intent.Data);
                    }
                }
            }
        }

        protected override void OnRestoreInstanceState(Bundle savedInstanceState)
        {
            base.OnRestoreInstanceState(savedInstanceState);
            
            // GetInt gives 0 when the key is absent, which seeks to the start.
            int location = savedInstanceState.GetInt(CURRENT_POSITION);
            Player_NVPF.SetLocation(location);
        }

        protected override void OnSaveInstanceState(Bundle outState)
        {
            base.OnSaveInstanceState(outState);
            // Playback stays paused after saving; the stored position is in milliseconds.
            int location = Player_NVPF.PauseAndGetLocation();
            outState.PutInt(CURRENT_POSITION, location);
        }

        const string CURRENT_POSITION = "CURRENT_POSITION";
    }
}
