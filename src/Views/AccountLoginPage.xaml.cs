/*
 * Code-behind for the login page. OnVerifyCode and OnLogin read the trimmed phone number and code
 * from the page's entries and call the shared User. SendCode is shared with AccountPage and passes
 * needCheckSelf to User.VerifyCode unchanged. Every outcome is shown as a toast.
 */
using System;
using System.Threading.Tasks;
using Plugin.Toast;
using Plugin.Toast.Abstractions;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FormatConvert_Mobile.Views
{
    /// <summary>
    /// Signs in with a phone number and an SMS code: a number that has an account logs in to it,
    /// any other number gets a new account.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AccountLoginPage : ContentPage
    {
        public AccountLoginPage()
        {
            InitializeComponent();
        }

        async void OnVerifyCode(object sender, EventArgs args)
        {
            await SendCode(txtPhone.Text?.Trim(), false);
        }

        /// <summary>Sends an SMS code to the number and tells how that went.</summary>
        internal static async Task SendCode(string phone, bool needCheckSelf)
        {
            if (string.IsNullOrEmpty(phone))
            {
                CrossToastPopUp.Current.ShowToastWarning("请输入手机号!", ToastLength.Short);
                return;
            }
            // A null answer means the code went out; any other answer is the error text, and it is
            // shown as it is.
            string msg = await User.Shared().VerifyCode(phone, needCheckSelf);
            if (msg == null)
                CrossToastPopUp.Current.ShowToastSuccess("验证码已发送", ToastLength.Short);
            else
                CrossToastPopUp.Current.ShowToastError(msg, ToastLength.Short);
        }

        async void OnLogin(object sender, EventArgs args)
        {
            string phone = txtPhone.Text?.Trim();
            string code = txtCode.Text?.Trim();
            // A null entry text trims to null, so an untouched entry is caught here too.
            if (string.IsNullOrEmpty(phone) || string.IsNullOrEmpty(code))
            {
                CrossToastPopUp.Current.ShowToastWarning("请输入手机号和验证码!", ToastLength.Short);
                return;
            }
            int status;
            // Only an answer of exactly 1 counts as an existing account; every other answer goes
            // to CreateAccount.
            if (await User.Shared().CheckPhoneNo(phone) == 1)
                status = await User.Shared().LoginAccount(phone, code);
            else
                status = await User.Shared().CreateAccount(phone, code);

            // Both LoginAccount and CreateAccount report success as status 1.
            if (status == 1)
            {
                CrossToastPopUp.Current.ShowToastSuccess("登录成功", ToastLength.Short);
                // Only a successful login leaves the page; on failure the entries keep their text
                // for another try.
                await Navigation.PopAsync();
            }
            else
            {
                CrossToastPopUp.Current.ShowToastError("登录失败", ToastLength.Short);
            }
        }
    }
}
