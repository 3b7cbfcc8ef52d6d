/*
 * Runs a store page that shows or hides purchase controls per platform, takes the selected product
 * id from the bound item list, and starts a purchase. On iOS and UWP the purchase goes to the
 * platform service; elsewhere the aliPay checkbox and the IsShowWxPay flag choose one of two order
 * flows. Each flow maps a returned result code to a toast and, on success, calls
 * PayCheckForAndroid to finish the order. A loading overlay opens before each purchase or restore,
 * and the two order flows close it in their callbacks. Leaving the page can schedule FinishedEvent
 * one second later.
 */
using System;
using System.Collections.ObjectModel;
using FormatConvert_Mobile.ViewModels;
using Rg.Plugins.Popup.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FormatConvert_Mobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StorePage : ContentPage
    {
        public Frame frameSelected;
        IExtService extService;
        public Action FinishedEvent;

        public StorePage()
        {
            InitializeComponent();
            if (User.Shared().Plat() == "android")
            {
                buyTips.IsVisible = false;
            }
			// The payment choice is hidden when IsShowWxPay is false because OnPay then takes the
			// realAliPay path whatever the checkbox says.
			if(User.Shared().Plat() == "ios" || !User.Shared().IsShowWxPay())
            {
                payType.IsVisible = false;
            }
            btnRestore.IsVisible = User.Shared().Plat() == "ios";

            DependencyService.Get<IStatusBarPlatformSpecific>().SetStatusBarColor(Color.FromHex("#0f235e"));
            // This cached service is used by OnRestorePayment and OnPay, while the policy handlers
            // fetch their own instance.
            extService = DependencyService.Get<IExtService>();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            if (FinishedEvent != null)
            {
                // A one-shot timer (returning false stops it) runs FinishedEvent a second after
                // the page disappears rather than during the disappearance itself.
                Device.StartTimer(TimeSpan.FromSeconds(1.0), () =>
                {
                    FinishedEvent();
                    return false;
                });
            }
        }

        public void OnClosed(Object sender, EventArgs args)
        {
            this.Navigation.PopModalAsync();
        }

		public void OnRestorePayment(Object sender, EventArgs args)
		{
            Utils.ShowLoading("恢复中...", false);
			User.Shared().IsShowPayMsg = true;
			extService.RestorePayments();
		}

		public async void OnPay(Object sender, EventArgs args) {
			// CommandParameter must hold the item collection, or the cast throws. The first
			// selected item wins; if none is selected, proId stays empty and is still passed on.
			ObservableCollection<StoreItemModel> datas = (ObservableCollection<StoreItemModel>)((Button)sender).CommandParameter;
			string proId = "";
			foreach(var data in datas)
			{
				if(data.IsSelected)
				{
					proId = data.Id;
					break;
				}
			}

			Utils.ShowLoading("支付中...", false);
			if(User.Shared().Plat() == "ios" || User.Shared().Plat() == "uwp")
			{
				User.Shared().IsShowPayMsg = true;

				extService.Pay(proId);
			}
			else
			{
				// The realAliPay path runs if its box is checked or if the other option is
				// switched off.
				if (aliPay.IsChecked || !User.Shared().IsShowWxPay())
				{
					realAliPay(proId);
				}
				else
				{
					realWxPay(proId);
				}
			}
		}

		private async void realWxPay(string proId)
		{
			await User.Shared().wxOrderInfo(proId, async (msg) => {
				// The result is handled after a half-second one-shot timer and then marshalled to
				// the main thread, since it drives the loading overlay and toasts.
				Device.StartTimer(TimeSpan.FromSeconds(0.5), () =>
				{
					Device.BeginInvokeOnMainThread(async () => {
						await Utils.HideLoading(true);

						string str = "支付失败";
						// Codes other than "0" and "-2" keep the default failure text, and only
						// "0" goes on to the order check.
						switch (msg)
						{
							case "0": str = "支付成功"; break;
							case "-2": str = "支付取消"; break;
						}

						if (msg == "0")
						{
							Plugin.Toast.CrossToastPopUp.Current.ShowToastSuccess(str, Plugin.Toast.Abstractions.ToastLength.Short);
							Utils.ShowLoading("处理订单中...", false);
							// The "wx" tag selects the order check, and its bOk result picks the
							// success or error toast.
							await User.Shared().PayCheckForAndroid("wx", async (bool bOk) => {
								await Utils.HideLoading(true);

								if (bOk)
								{
									Plugin.Toast.CrossToastPopUp.Current.ShowToastSuccess("处理成功", Plugin.Toast.Abstractions.ToastLength.Short);
								}
								else
								{
									Plugin.Toast.CrossToastPopUp.Current.ShowToastError("处理失败", Plugin.Toast.Abstractions.ToastLength.Short);
								}
							});
						}
						else
						{
							Plugin.Toast.CrossToastPopUp.Current.ShowToastError(str, Plugin.Toast.Abstractions.ToastLength.Short);
						}
					});
					return false;
				});
			});
		}
		private async void realAliPay(string proId)
		{
			await User.Shared().AliOrderInfo(proId, async (msg)=> {
				// Unlike realWxPay, this callback does its UI work directly, with no delay or
				// main-thread dispatch.
				await Utils.HideLoading(true);

				string str = "支付失败";
				// Unlisted codes keep the default failure text, and only "9000" leads to the order
				// check.
				switch (msg)
				{
					case "9000": str = "支付成功"; break;
					case "4000": str = "支付失败"; break;
					case "6001": str = "支付取消"; break;
					case "6002": str = "网络连接出错"; break;

				}

                if (msg == "9000")
                {
                    Plugin.Toast.CrossToastPopUp.Current.ShowToastSuccess(str, Plugin.Toast.Abstractions.ToastLength.Short);
                    Utils.ShowLoading("处理订单中...", false);
                    await User.Shared().PayCheckForAndroid("ali", async (bool bOk)  =>  {
						await Utils.HideLoading(true);

                        if (bOk)
                        {
                            Plugin.Toast.CrossToastPopUp.Current.ShowToastSuccess("处理成功", Plugin.Toast.Abstractions.ToastLength.Short);
                        }
                        else
                        {
                            Plugin.Toast.CrossToastPopUp.Current.ShowToastError("处理失败", Plugin.Toast.Abstractions.ToastLength.Short);
                        }
                    });
                }
                else
                {
                    Plugin.Toast.CrossToastPopUp.Current.ShowToastError(str, Plugin.Toast.Abstractions.ToastLength.Short);
                }
            });
		}

		// 隐私政策
		public void OnPrivacyPolicy(Object sender, EventArgs args)
		{
            IExtService extService = DependencyService.Get<IExtService>();
			// User.mk picks which of two policy pages opens; any value other than the one tested
			// opens the alternate page.
			if (User.mk == "xiaomi")
			{
				extService.OpenUrl("https://service.example/Formatconvert/Service/yszc");
			}
			else
			{
				extService.OpenUrl("https://service.example/Formatconvert/Service/ayszc");
			}
		}

		// 服务条款
		public void OnTermsOfService(Object sender, EventArgs args)
		{
			IExtService extService = DependencyService.Get<IExtService>();
			// Terms pages are chosen by the same User.mk test as the privacy policy.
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
