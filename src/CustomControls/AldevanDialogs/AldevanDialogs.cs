/*
 * Builds and shows Android AlertDialogs: a text prompt, a file name with an extension picker, a
 * yes/no overwrite question, a loading spinner, a list of option buttons and a scrolling info
 * text. Each method creates its views in code, hands them to an AlertDialog.Builder and shows the
 * dialog at once. Only LoadingDialog returns the dialog; the others report back through
 * EventHandler delegates called from button clicks. Every handler is invoked with ?., so a null
 * handler is skipped.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Text;
using Android.Views;
using Android.Widget;
using CustomControls.AldevanLib.AldevanInterface;
using System;

namespace CustomControls.AldevanDialogs
{
    public static class AldevanDialogs
    {
        /// <summary>
        /// Pairs a button label with the callback ShowOptionsDialog runs when that button is
        /// clicked; the callback gets the button as sender and null as its argument.
        /// </summary>
        public class OptionHandler
        {
            public string Text = "";
            public EventHandler<object> Hander = null;
            /// <summary>
            /// Leaves Text as "" and Hander as null, so the button shows no label and a click only
            /// closes the dialog.
            /// </summary>
            public OptionHandler()
            {

            }

            public OptionHandler(string text, EventHandler<object> handler)
            {
                Hander = handler;
                Text = text;
            }
        }

        /// <summary>
        /// Shows a one-line text prompt. Done calls handler with the typed text, or with null when
        /// the box is empty, so callers test for null rather than "". Cancel passes whatever was
        /// typed, possibly "", to negHandler. Back or a touch outside closes the dialog without
        /// calling either handler.
        /// </summary>
        public static void ShowTextInputDialog(Activity activity, string title, string message, EventHandler<string> handler, EventHandler<string> negHandler)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(activity);

            builder.SetTitle(title);
            builder.SetMessage(message);
            EditText text_ET = new EditText(activity);
            text_ET.Hint = "Enter text here!";
            text_ET.SetMaxLines(1);
            text_ET.InputType = InputTypes.ClassText;
            text_ET.LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
            builder.SetPositiveButton("Done", delegate (object o, DialogClickEventArgs a)
            {
                // This is a plain string comparison, so input of only spaces counts as text and is
                // passed on.
                if (text_ET.Text == "")
                    handler?.Invoke(o, null);
                else
                    handler?.Invoke(o, text_ET.Text);
            });

            builder.SetNegativeButton("Cancel", delegate (object o, DialogClickEventArgs a)
            {
                negHandler?.Invoke(o, text_ET.Text);
            });

            builder.SetView(text_ET);


            AlertDialog dialog = builder.Create();
            dialog.Show();
        }

        /// <summary>
        /// Asks a fixed overwrite question. handler gets true for Yes and false for No, and is not
        /// called if the dialog is closed another way.
        /// </summary>
        public static void AreYouSureToOverride(Activity activity, EventHandler<bool> handler)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(activity);

            builder.SetTitle("Folder Already Exists!");
            builder.SetMessage("Do you want to override this file?");

            builder.SetPositiveButton("Yes", delegate (object o, DialogClickEventArgs a)
            {
                handler?.Invoke(o, true);
            });

            builder.SetNegativeButton("No", delegate (object o, DialogClickEventArgs a)
            {
                handler?.Invoke(o, false);
            });


            AlertDialog dialog = builder.Create();
            dialog.Show();
        }

        /// <summary>
        /// Shows the title and message above a ProgressBar centered in a RelativeLayout. The dialog
        /// has no buttons, but the builder keeps its default cancelable setting, so Back can still
        /// close it.
        /// </summary>
        public static AlertDialog LoadingDialog(Activity activity, string title, string message)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(activity);

            builder.SetTitle(title);
            builder.SetMessage(message);

            RelativeLayout relative = new RelativeLayout(activity);
            ProgressBar bar = new ProgressBar(activity);
            // Sizes the bar at 200 by 200 pixels, with a 100-pixel bottom margin under it.
            var prams = new RelativeLayout.LayoutParams(200, 200);
            prams.BottomMargin = 100;
            prams.AddRule(LayoutRules.CenterInParent);

            bar.LayoutParameters = prams;

            relative.AddView(bar);

            builder.SetView(relative);

            // The dialog is returned already shown. The caller owns it and must dismiss it.
            AlertDialog dialog = builder.Create();
            dialog.Show();

            return dialog;
        }

        /// <summary>
        /// Asks for a file name plus an extension. Done joins the name directly to the spinner's
        /// selected item, so each entry in extensions must carry its own dot: with ".txt" selected,
        /// "notes" gives "notes.txt". An empty name gives null. Cancel always passes "" to
        /// negHandler, unlike ShowTextInputDialog.
        /// </summary>
        public static void ShowSaveFileDialog(Activity activity, string title, string message, string[] extensions, EventHandler<string> handler, EventHandler<string> negHandler)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(activity);

            builder.SetTitle(title);
            builder.SetMessage(message);
            EditText text_ET = new EditText(activity);
            text_ET.Hint = "Enter text here!";
            text_ET.SetMaxLines(1);
            text_ET.InputType = InputTypes.ClassText;
            text_ET.LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
            // Each keystroke goes through InputFilterOnlyLetterOrDigit, so that filter decides
            // which characters the name may hold.
            text_ET.SetFilters(new IInputFilter[] { new InputFilterOnlyLetterOrDigit() });
            Spinner extensions_SP = new Spinner(activity);
            // The spinner lists extensions in array order and starts on the first. An empty array
            // leaves SelectedItem null, and adding null to a string adds nothing, so only the name
            // is returned.
            ArrayAdapter arrayAdapter = new ArrayAdapter<string>(activity, Android.Resource.Layout.SimpleSpinnerItem, extensions);
            arrayAdapter.SetDropDownViewResource(Android.Resource.Layout.SimpleSpinnerDropDownItem);
            extensions_SP.Adapter = arrayAdapter;

            // Right gravity inside the vertical layout puts the spinner at the right edge, under
            // the text box.
            extensions_SP.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
            ((LinearLayout.LayoutParams)extensions_SP.LayoutParameters).Gravity = GravityFlags.Right;
            LinearLayout linearLayout = new LinearLayout(activity);
            linearLayout.Orientation = Orientation.Vertical;

            linearLayout.AddView(text_ET);
            linearLayout.AddView(extensions_SP);
           
            builder.SetView(linearLayout);
            builder.SetPositiveButton("Done", delegate (object o, DialogClickEventArgs a)
            {
                if (text_ET.Text == "")
                    handler?.Invoke(o, null);
                else
                    handler?.Invoke(o, text_ET.Text + extensions_SP.SelectedItem);
            });

            builder.SetNegativeButton("Cancel", delegate (object o, DialogClickEventArgs a)
            {
                negHandler?.Invoke(o, "");
            });



            AlertDialog dialog = builder.Create();
            dialog.Show();
        }


        /// <summary>
        /// Shows one button per OptionHandler, with transparent background and orange text, stacked
        /// in a ScrollView so long lists scroll. Buttons are built first and wired only after
        /// Create, because each click handler needs the dialog in order to close it. An empty array
        /// shows a dialog with just the title.
        /// </summary>
        public static void ShowOptionsDialog(Activity activity, string title, OptionHandler[] optionHandlers)
        {
            Button[] buttons = new Button[optionHandlers.Length];
            AlertDialog.Builder builder = new AlertDialog.Builder(activity);
            builder.SetTitle(title);

            LinearLayout layout = new LinearLayout(activity);
            layout.Orientation = Orientation.Vertical;
            int i = 0;

            foreach (OptionHandler optionHandler in optionHandlers)
            {
                Button button = new Button(activity);
                button.SetBackgroundColor(Color.Transparent);
                button.SetTextColor(Color.Orange);
                button.Text = optionHandler.Text;
                button.LayoutParameters = new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent);
                button.SetFilters(new IInputFilter[] { new InputFilterOnlyLetterOrDigit() });
                layout.AddView(button);
                // i keeps buttons in the same order as optionHandlers, which the wiring loop below
                // relies on.
                buttons[i++] = button;
            }

            ScrollView scrollView = new ScrollView(activity);
            scrollView.AddView(layout);

            builder.SetView(scrollView);

            AlertDialog dialog = builder.Create();

            for (int k = 0; k < buttons.Length; k++)
            {
                // Copying into locals inside the loop gives each delegate its own button and
                // handler. Without this, every delegate would share the single loop variable k.
                Button button = buttons[k];
                OptionHandler optionHandler = optionHandlers[k];
                button.Click += delegate
                {
                    // The dialog is dismissed before the handler runs, so a handler can open a new
                    // dialog without it stacking behind this one.
                    dialog.Dismiss();
                    // The clicked button is the sender, and the argument is always null.
                    optionHandler.Hander?.Invoke(button, null);
                };
            }

            dialog.Show();
        }

        /// <summary>
        /// Shows scrollable text with an Okay button. Okay only closes the dialog and has no
        /// callback. The 10-pixel padding surrounds both the text and the button.
        /// </summary>
        public static void ShowInfoDialog(Activity activity, string title, string textToShow)
        {
            AlertDialog.Builder builder = new AlertDialog.Builder(activity);
            builder.SetTitle(title); 
            LinearLayout layout = new LinearLayout(activity);
            layout.Orientation = Orientation.Vertical;
            layout.SetPadding(10, 10, 10, 10);
            TextView infoText = new TextView(activity);
            infoText.Text = textToShow;
            
            Button buttonOkay = new Button(activity);
            buttonOkay.Text = "Okay";

            layout.AddView(infoText);
            layout.AddView(buttonOkay);
            ScrollView scrollView = new ScrollView(activity);
            scrollView.AddView(layout);

            builder.SetView(scrollView);

            AlertDialog dialog = builder.Create();
            // Right gravity pushes Okay to the right edge. The params are set before Show, ahead
            // of the first layout pass.
            buttonOkay.LayoutParameters = new LinearLayout.LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
            ((LinearLayout.LayoutParams)buttonOkay.LayoutParameters).Gravity = GravityFlags.Right;

            buttonOkay.Click += delegate
            {
                dialog.Dismiss();
            };

            dialog.Show();
        }
    }


    
}
