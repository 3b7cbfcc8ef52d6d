/*
 * Code-behind for a user page that sets the status bar color through a platform service, both when
 * built and each time it appears. It passes appear and disappear events on to the UserViewModel in
 * its BindingContext. Tap handlers either log in with a saved account or open the account login
 * page, and open policy pages through IExtService.
 */
using FormatConvert_Mobile.ViewModels;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FormatConvert_Mobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserPage : ContentPage
    {
        public UserPage()
        {
            InitializeComponent();
            DependencyService.Get<IStatusBarPlatformSpecific>().SetStatusBarColor(Color.FromHex("#FF1D1D1F"));
        }
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // This is set again here, not only in the constructor, so the color is reapplied every
            // time the page comes back into view.
            DependencyService.Get<IStatusBarPlatformSpecific>().SetStatusBarColor(Color.FromHex("#FF1D1D1F"));
            ((UserViewModel)BindingContext).OnAppearing();
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            ((UserViewModel)BindingContext).OnDisappearing();
        }
        public async void OnLoginAccount(object sender, EventArgs args)
        {
            // An empty string is the fallback when nothing is stored, so empty means there is no
            // saved account.
            string account = UserDefault.Shared().ObjectForKey("account", "");
            if (account != "")
            {
                await User.Shared().LoginAccount(account, null);
            }
            else
            {
                // The user only reaches AccountLoginPage when there is no saved account.
                await Navigation.PushAsync(new AccountLoginPage());
            }

        }
        public void OnPrivacyPolicy(object sender, EventArgs args)
        {
            IExtService extService = DependencyService.Get<IExtService>();
            // The comparison is exact and case-sensitive; any other value, including null, takes
            // the else branch.
            if(User.mk == "xiaomi")
            {
                extService.OpenUrl("https://service.example/Formatconvert/Service/yszc");
            }
            else
            {
                extService.OpenUrl("https://service.example/Formatconvert/Service/ayszc");
            }
        }
        public void OnTermsOfService(object sender, EventArgs args)
        {
            IExtService extService = DependencyService.Get<IExtService>();
            // Same channel rule as OnPrivacyPolicy.
            if (User.mk == "xiaomi")
            {
                extService.OpenUrl("https://service.example/Formatconvert/Service/futk");
            }
            else
            {
                extService.OpenUrl("https://service.example/Formatconvert/Service/afutk");
            }
        }
    }
}
