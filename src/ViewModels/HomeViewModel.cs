/*
 * Home page model whose constructor starts, without waiting, a chain that fetches the main URL and
 * app config and then logs in with the stored account or the default login. Afterwards, on iOS and
 * for non-dev users, it opens the store page as a modal while canShowStorePage is true. Any error
 * in the chain is only logged.
 */
using System;
using System.IO.Compression;
using FormatConvert_Mobile.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace FormatConvert_Mobile.ViewModels
{
    public class HomeViewModel : BaseViewModel
    {
        /// <summary>
        /// Public static switch read once login ends; false keeps the store page from opening.
        /// </summary>
        public static bool canShowStorePage = true;

        public HomeViewModel()
        {
            Title = "首页";
            AppCfgAsync();
        }
        async void AppCfgAsync()
        {
            try
            {
                await User.Shared().MainUrlAsync();
                await User.Shared().AppCfgAsync();
                string loginType = UserDefault.Shared().ObjectForKey("loginType", "");
                if (loginType == "account")
                {
                    string account = UserDefault.Shared().ObjectForKey("account", "");
                    await User.Shared().LoginAccount(account, null);
                }
                else 
                {
                    await User.Shared().LoginAsync();
                }
                
                if (!User.Shared().IsDev() && User.Shared().Plat() == "ios" && canShowStorePage)
                {
                    await Shell.Current.CurrentPage.Navigation.PushModalAsync(new StorePage());
                }
            }
            catch (Exception ex) {
                Console.WriteLine(ex.ToString());
            }
        }
    }
}
