/*
 * Sets up the app at launch and reacts to payment callbacks from the platform. The constructor
 * builds the XAML page, starts the Sharpnado tab and shade libraries, and makes AppShell the main
 * page. It then gets the platform IExtService, calls SetPayCallback, and attaches a handler to
 * PayCallback. When a callback's JSON has flag "appstorePayment", the handler sets
 * HomeViewModel.canShowStorePage to false. It then sets a timer to open StorePage modally once
 * HomePage is the current page, and shows a loading indicator.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sharpnado.Shades;
using Sharpnado.Tabs;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

[assembly: XamlCompilation(XamlCompilationOptions.Compile)]
namespace FormatConvert_Mobile
{
    public partial class App : Application
    {
        public App()
        {
            InitializeComponent();

            Sharpnado.Tabs.Initializer.Initialize(false, false);
            Sharpnado.Shades.Initializer.Initialize(false, false, null, null);

            MainPage = new AppShell();

            var extService = DependencyService.Get<IExtService>();
            extService.SetPayCallback();
            extService.PayCallback += async (jsonStr) =>
            {
                // The payload is read as a JSON object; if "flag" is missing or holds any other
                // value, the callback does nothing.
                JObject jsonObj = (JObject)JsonConvert.DeserializeObject(jsonStr);
                if ((string)jsonObj["flag"] == "appstorePayment")
                {
                    ViewModels.HomeViewModel.canShowStorePage = false;//支付过程中不会弹出页面，此处设为false，用于等待支付成功或失败之后设为true
                    if (Shell.Current.CurrentPage is Views.HomePage)
                    {
                        // Returning false below makes this timer fire once, half a second after
                        // the callback.
                        Device.StartTimer(TimeSpan.FromSeconds(0.5), () =>
                        {
                            // Navigation is sent to the main thread because the timer callback may
                            // run elsewhere.
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await Shell.Current.CurrentPage.Navigation.PushModalAsync(new Views.StorePage());
                            });
                            return false;
                        });
                    }
                    else
                    {
                        // Returning true keeps this timer firing every half second, with no limit,
                        // until HomePage becomes current.
                        Device.StartTimer(TimeSpan.FromSeconds(0.5), () =>
                        {
                            if (Shell.Current.CurrentPage is Views.HomePage)
                            {
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    await Shell.Current.CurrentPage.Navigation.PushModalAsync(new Views.StorePage());
                                });
                                return false;
                            }
                            return true;
                        });
                    }
                    // This runs right away, before either timer pushes StorePage.
                    Utils.ShowLoading("支付中...", false);
                }
            };
        }

        protected override void OnStart()
        {
            // Handle when your app starts
        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps
        }

        protected override void OnResume()
        {
            // Handle when your app resumes
        }

    }
}
