/*
 * Platform hook that colors, hides or shows the status bar.
 */
using Xamarin.Forms;

namespace FormatConvert_Mobile
{
    public interface IStatusBarPlatformSpecific
    {
        void SetStatusBarColor(Color color);
        void HideStatusBar();
        void ShowStatusBar();
    }
}
