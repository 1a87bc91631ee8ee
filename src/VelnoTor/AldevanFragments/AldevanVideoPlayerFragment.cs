/*
 * Fragment that wraps a VideoView, with a MediaController supplying playback controls.
 * OnViewCreated finds the VideoView and wires Prepared and Error, so LoadVideo,
 * PauseAndGetLocation and SetLocation need it to have run first. LoadVideo shows the loading
 * dialog from AldevanDialogs and starts playback, and either event closes that dialog. Positions
 * passed in and out are in milliseconds.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Media;
using Android.Net;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using CustomControls.AldevanDialogs;
using System;
using System.Runtime.CompilerServices;



namespace VelnoTor.AldevanFragments
{
    public class AldevanVideoPlayerFragment : Fragment
    {

        VideoView Player_VV;
        MediaController Player_MC;
        AlertDialog LoadingDialog;
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

        }

        public override View OnCreateView
        (Android.Views.LayoutInflater inflater,
                Android.Views.ViewGroup container,
                Android.OS.Bundle savedInstanceState)
        {

            return inflater.Inflate(Resource.Layout.aldevan_video_player_fragment, container, false);
        }

        public override void OnViewCreated(View view, Bundle savedInstanceState)
        {
            base.OnViewCreated(view, savedInstanceState);
            // Fragment.View is the view OnCreateView just returned, the same as the view
            // parameter.
            Player_VV = (VideoView)View.FindViewById(Resource.Id.NVPF_Player_VV);

            Player_MC = new MediaController(Activity);
            // The anchor sets where the controller bar is drawn, over the VideoView.
            Player_MC.SetAnchorView(Player_VV);
            Player_VV.SetMediaController(Player_MC);
            Player_VV.Prepared += Player_VV_Prepared;
            Player_VV.Error += Player_VV_Error;
        }

        public void LoadVideo(Android.Net.Uri uri)
        {
            // The loading dialog is shown before the Uri is set. Prepared or Error dismisses it. If
            // neither event arrives, it stays on screen.
            LoadingDialog = AldevanDialogs.LoadingDialog(Activity, "Preparing Video", "Please wait!");
            Player_VV.SetVideoURI(uri);
            // VideoView remembers this Start call and begins playing once the media is prepared.
            Player_VV.Start();
        }

        /// <summary>
        /// The activity calls this when saving state, so the video stays paused afterwards.
        /// </summary>
        public int PauseAndGetLocation()
        {
            Player_VV.Pause();
            return Player_VV.CurrentPosition;
        }

        public void SetLocation(int msec)
        {
            Player_VV.SeekTo(msec);
        }

        private void Player_VV_Error(object sender, MediaPlayer.ErrorEventArgs e)
        {
            // Closes the dialog that the most recent LoadVideo opened.
            LoadingDialog.Dismiss();
            Android.Util.Log.Info("AldevanVideoPlayerFragment", "Error");
        }

        private void Player_VV_Prepared(object sender, EventArgs e)
        {
            LoadingDialog.Dismiss();
            Android.Util.Log.Info("AldevanVideoPlayerFragment", "Prepared");
        }
    }
}
