/*
 * Builds the page from its XAML, sets the status bar color through a platform-specific service,
 * then passes the constructor's path to the page's FoldersViewModel.
 */
using FormatConvert_Mobile.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FormatConvert_Mobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FoldersPage : ContentPage
    {
        public FoldersPage(string path)
        {
            // This must run before the cast below, which expects BindingContext to already hold a
            // FoldersViewModel.
            InitializeComponent();

            DependencyService.Get<IStatusBarPlatformSpecific>().SetStatusBarColor(Xamarin.Forms.Color.FromHex("#FF1D1D1F"));

            ((FoldersViewModel)BindingContext).SetPath(path);
        }
    }
}
