/*
 * Launcher screen. Tapping its image button opens the system video picker through AldevanFile. The
 * pick result returns under AldevanFile.PICK_VIDEO. The chosen Uri goes as a Parcelable extra
 * under VIDEO_URI to AldevanVideoPlayerActivity, started with VIDEO_PLAYER_RESULT as its request
 * code.
 */
using System;

using Android.App;
using Android.Widget;
using Android.OS;
using CustomControls.AldevanDialogs;
using CustomControls.AldevanLib;
using VelnoTor;
using VelnoTor.AldevanActivity;
using Android.Content;

namespace VideoPlayer
{
    [Activity(Label = "Video Player by VelnoTor", MainLauncher = true)]
    public class MainActivity : Activity
    {

        /// <summary>
        /// Request code for the player screen. It happens to equal
        /// AldevanFile.APP_SPECIFIC_REQUEST_CODE, so one handler cannot tell the two apart by code
        /// alone.
        /// </summary>
        const int VIDEO_PLAYER_RESULT = 200;
        ImageButton Open_IB;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);



            SetContentView(Resource.Layout.Main);

            // The button comes from the Main layout, so this lookup must follow SetContentView.
            Open_IB = (ImageButton)FindViewById(Resource.Id.VideoPlayer_Open_B);

            Open_IB.Click += Open_IB_Click;
        }

        private void Open_IB_Click(object sender, EventArgs e)
        {
            // The Activity overload makes the picker result arrive in this activity's
            // OnActivityResult.
            AldevanFile.PickVideoFromDevice(this);
        }

        protected override void OnActivityResult(int requestCode, [Android.Runtime.GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            if (requestCode==AldevanFile.PICK_VIDEO)
            {
                // A cancelled pick does nothing; data is only read when the result is Ok.
                if(resultCode==Result.Ok)
                {
                    var uri = data.Data;
                    Intent intent = new Intent(this, typeof(AldevanVideoPlayerActivity));
                    // Uri is Parcelable, and the player reads it back with GetParcelableExtra
                    // under the same key.
                    intent.PutExtra(AldevanVideoPlayerActivity.VIDEO_URI, uri);
                    StartActivityForResult(intent, VIDEO_PLAYER_RESULT);
                    
                }    
            }
            else if(requestCode==VIDEO_PLAYER_RESULT)
            {
                
            }
        }
    }
}
