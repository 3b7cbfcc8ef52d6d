/*
 * Code-behind for the account page. What the entries and the bind button do depends on changeStep
 * and on whether the account has a bound number. Refresh redraws the labels from those two and
 * clears the code entry, and OnBind calls it after every attempt. A successful step 0 moves to
 * step 1, a successful step 1 moves back to 0, and a failed step keeps the current step. Deleting
 * the account empties the stored login and calls User.LoginAsync before leaving the page.
 */
using System;
using Plugin.Toast;
using Plugin.Toast.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FormatConvert_Mobile.Views
{
    /// <summary>
    /// The account's phone number: binds one when there is none; otherwise changes it in two steps,
    /// first a code sent to the bound number, then the new number with its own code. It also
    /// deletes the account.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AccountPage : ContentPage
    {
        // 0: confirm the bound number, 1: enter the new number.
        int changeStep = 0;

        public AccountPage()
        {
            InitializeComponent();
            Refresh();
        }

        /// <summary>
        /// Read from the shared User on every use, so a number bound by OnBind shows on the next
        /// Refresh.
        /// </summary>
        bool HasPhone => !string.IsNullOrEmpty(User.Shared().PhoneNo());

        void Refresh()
        {
            txtCode.Text = "";
            if (!HasPhone)
            {
                lblPhone.Text = "未绑定手机号";
                txtPhone.IsVisible = true;
                btnBind.Text = "绑定手机号";
            }
            else
            {
                lblPhone.Text = "已绑定手机号：" + User.Shared().PhoneNo();
                // In step 0 the phone entry is hidden, because the code is checked against the
                // number already bound.
                txtPhone.IsVisible = changeStep == 1;
                btnBind.Text = changeStep == 0 ? "验证原手机号" : "更换手机号";
            }
        }

        async void OnVerifyCode(object sender, EventArgs args)
        {
            // While changing, the first code goes to the bound number.
            bool toSelf = HasPhone && changeStep == 0;
            // toSelf is passed on as needCheckSelf, and the typed number is read only when binding
            // or in step 1.
            await AccountLoginPage.SendCode(toSelf ? User.Shared().PhoneNo() : txtPhone.Text?.Trim(), toSelf);
        }

        async void OnBind(object sender, EventArgs args)
        {
            string code = txtCode.Text?.Trim();
            string phone = txtPhone.Text?.Trim();
            // The phone number is required only while its entry is visible: when binding and in
            // step 1, but not in step 0.
            if (string.IsNullOrEmpty(code) || (txtPhone.IsVisible && string.IsNullOrEmpty(phone)))
            {
                CrossToastPopUp.Current.ShowToastWarning("请输入手机号和验证码!", ToastLength.Short);
                return;
            }
            if (!HasPhone)
            {
                if (await User.Shared().BindMobile(phone, code) == 1)
                    CrossToastPopUp.Current.ShowToastSuccess("绑定成功", ToastLength.Short);
                else
                    CrossToastPopUp.Current.ShowToastError("绑定失败", ToastLength.Short);
            }
            else
            {
                // Step 0 sends the bound number and step 1 sends the new one; a non-null answer is
                // the error text.
                string msg = changeStep == 0
                    ? await User.Shared().ChangePhoneNo(User.Shared().PhoneNo(), code, 0)
                    : await User.Shared().ChangePhoneNo(phone, code, 1);
                if (msg != null)
                {
                    CrossToastPopUp.Current.ShowToastError(msg, ToastLength.Short);
                    return;
                }
                CrossToastPopUp.Current.ShowToastSuccess(changeStep == 0 ? "请输入新手机号" : "更换成功", ToastLength.Short);
                // Flips 0 to 1 and 1 to 0. A failed step has already returned above, so it keeps
                // its step, and Refresh is skipped for it as well.
                changeStep = 1 - changeStep;
            }
            Refresh();
        }

        async void OnDelete(object sender, EventArgs args)
        {
            // DisplayAlert gives true only for the "删除" button, so cancelling leaves everything as
            // it was.
            if (!await DisplayAlert("提示", "删除后帐号的数据将无法恢复，是否删除？", "删除", "取消"))
                return;
            if (await User.Shared().DelAccount() != 1)
            {
                CrossToastPopUp.Current.ShowToastError("删除失败", ToastLength.Short);
                return;
            }
            // The stored login type and account are emptied and flushed before User.LoginAsync is
            // called.
            UserDefault.Shared().SetObject("loginType", "");
            UserDefault.Shared().SetObject("account", "");
            UserDefault.Shared().Flush();
            await User.Shared().LoginAsync();
            CrossToastPopUp.Current.ShowToastSuccess("帐号已删除", ToastLength.Short);
            await Navigation.PopAsync();
        }
    }
}
