using Android.Text;
using Java.Lang;

namespace CustomControls.AldevanLib.AldevanInterface
{
    /// <summary>
    /// Keeps only the letters and digits of what is typed; everything else is dropped.
    /// </summary>
    public class InputFilterOnlyLetterOrDigit : Java.Lang.Object, IInputFilter
    {
        public ICharSequence FilterFormatted(ICharSequence source, int start, int end, ISpanned dest, int dstart, int dend)
        {
            System.Text.StringBuilder kept = new System.Text.StringBuilder();
            for (int i = start; i < end; i++)
            {
                if (char.IsLetterOrDigit(source.CharAt(i)))
                    kept.Append(source.CharAt(i));
            }
            // Null keeps the typed text as it is.
            if (kept.Length == end - start)
                return null;
            return new Java.Lang.String(kept.ToString());
        }
    }
}
