/*
 * A popup page that shows either a busy indicator or a progress bar with a caption; callers pick
 * the mode with IsProgress, then update it through SetProgress and SetText.
 */
using Rg.Plugins.Popup.Pages;
using System;
using System.Xml.XPath;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Xaml.Internals;

namespace FormatConvert_Mobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProgressPage : PopupPage
    {
        /// <summary>
        /// Write-only: true shows the bar and hides the indicator, false does the reverse.
        /// </summary>
        public bool IsProgress
        {
            set
            {
                indicatorControl.IsVisible = !value;
                progressControl.IsVisible = value;
            }
        }
        public ProgressPage()
        {
            InitializeComponent();
        }

        public void SetProgress(float percent)
        {
            // The bar takes values from 0 to 1, so 0.5 shows it half full.
            progressControl.Progress = percent;
        }
        public void SetText(string text)
        {
            progressText.Text = text;
        }
    }
}
