/*
 * Sets up a multi-select file list with a recoloured status bar and no tab bar, then loads the
 * share folder into its view model one second after construction.
 */
using FormatConvert_Mobile.ViewModels;
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace FormatConvert_Mobile.Views
{
    public partial class ShareFilesPage : ContentPage
    {
        public Action<List<FileItem>> SelectedEvent;

        public ShareFilesPage()
        {
            InitializeComponent();

            DependencyService.Get<IStatusBarPlatformSpecific>().SetStatusBarColor(Color.FromHex("#FF1D1D1F"));

            filesListView.SelectionMode = SelectionMode.Multiple;

            Xamarin.Forms.Shell.SetTabBarIsVisible(this, false);

            // The cast throws unless BindingContext is a ShareFilesViewModel when the timer fires.
            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {

                ((ShareFilesViewModel)BindingContext).LoadPath(PathManager.SharePath());

                // Returning false stops the timer after one tick.
                return false;
            });
        }
    }
}
