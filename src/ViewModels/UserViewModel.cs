/*
 * Supplies the account page: header fields computed from User.Shared() on every read, and a
 * grouped settings list rebuilt by VipInfoChanged. It subscribes to User's user-info and VIP-info
 * delegates; a user-info change that arrives while the page is hidden is held back and replayed
 * from OnAppearing. Row taps are dispatched by key text, so the labels built in VipInfoChanged and
 * those tested in OnItemClicked must match. The actions that reach the network first require the
 * app config to be loaded.
 */
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using FormatConvert_Mobile.Views;

namespace FormatConvert_Mobile.ViewModels
{
    public class UserViewModel : BaseViewModel
    {
        ObservableCollection<GroupedKeyValueModel> userDatas;
        public ObservableCollection<GroupedKeyValueModel> UserDatas
        { 
            get => userDatas;
            set { SetProperty(ref userDatas, value); }
        }
        /// <summary>
        /// Without user info a not-logged-in label is returned. When the nickname equals the user
        /// id and a phone number is stored, the phone number is shown instead.
        /// </summary>
        public string UserName { 
            get {
                if(User.Shared().userInfo == null)
                    return "未登录";
                var name = User.Shared().userInfo?["nickName"].ToString();
                var uid = User.Shared().userInfo?["userId"].ToString();
                var phoneNo = User.Shared().PhoneNo();
                if(name == uid && phoneNo != null && phoneNo != "")
                    name = phoneNo;
                return name; 
            }
        }
        public string UserSex { 
            get {
                return User.Shared().Sex(); 
            }
        }
        public string UserId {
             get {
                if(User.Shared().userInfo == null)
                    return "点击登录";
                return "ID:" + User.Shared().userInfo?["userId"].ToString();
            }
        }
        /// <summary>
        /// Falls back to the bundled default image when no one is logged in or when the avatar URL
        /// contains header.jpg.
        /// </summary>
        public string HeaderUrl {
            get {
                if(User.Shared().userInfo == null)
                    return "defaulthead.png";
                if(User.Shared().userInfo["avatarUrl"].ToString().Contains("header.jpg"))
                    return "defaulthead.png";
                return User.Shared().userInfo["avatarUrl"].ToString();
            }
        }
        /// <summary>
        /// True only for a logged-in user with no phone number for whom IsDev() is false.
        /// </summary>
        public bool ShowAccountTips {
            get
            {
                if(User.Shared().userInfo == null)
                    return false;
                if(User.Shared().PhoneNo() != null && User.Shared().PhoneNo() != "")
                    return false;
                if(User.Shared().IsDev())
                    return false;
                return true;
            }
        }
        public Command<KeyValueModel> ItemTapped { get; }
        public Command RefreshCommand { get; set; }
        public Command LoginCommand { get; set; }

        bool isRefreshing;
        public bool IsRefreshing {
            get { return isRefreshing; }
            // The change is raised even for an unchanged value, so the view's own refresh state
            // (the binding is one way) is set back when a refresh ends.
            set { isRefreshing = value; OnPropertyChanged("IsRefreshing"); }
        }
        public UserViewModel()
        {
            RefreshCommand = new Command(RefreshVipInfo);
            ItemTapped = new Command<KeyValueModel>(OnItemClicked);
            // Loads the main URL and app config first when the config is missing, then logs in
            // with the stored account if the last login type was account, or through LoginAsync
            // otherwise; errors are only written to the console.
            LoginCommand = new Command(async () => {
                try{
                    if(User.Shared().appCfg == null)
                    {
                        await User.Shared().MainUrlAsync();
                        await User.Shared().AppCfgAsync();
                    }
                    if(UserDefault.Shared().ObjectForKey("loginType", "") == "account")
                    {
                        var account = UserDefault.Shared().ObjectForKey("account", "");
                        await User.Shared().LoginAccount(account, null);
                    }
                    else
                    {
                        await User.Shared().LoginAsync();    
                    }
                }catch(Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
            });
            // The list is built once here so the page has rows before either delegate fires.
            User.Shared().UserInfoDelegate += UserInfoChanged;
            User.Shared().VipInfoDelegate += VipInfoChanged;
            VipInfoChanged();
        }

        public void OnDisappearing()
        {
            bHiding = true;
        }


        /// <summary>
        /// needUpdate records a user-info change that arrived while hidden; bHiding follows the
        /// page's disappearing and appearing calls.
        /// </summary>
        bool needUpdate = false;
        bool bHiding = false;
        public void OnAppearing()
        {
            bHiding = false;
            if(needUpdate)
            {
                needUpdate = false;
                UserInfoChanged();
            }
        }

        /// <summary>
        /// While hidden only the flag is set; otherwise raising the header properties' changes
        /// makes the view read them again, and the list is rebuilt.
        /// </summary>
        public void UserInfoChanged()
        {
            if(bHiding)
            {
                needUpdate = true;
                return;
            }
            OnPropertyChanged("UserName");
            OnPropertyChanged("UserId");
            OnPropertyChanged("HeaderUrl");
            OnPropertyChanged("ShowAccountTips");
            VipInfoChanged();
        }

        /// <summary>
        /// Builds a new list and swaps it in rather than editing rows. On android, when IsDev() is
        /// true, the VIP and settings groups are left out and only the about and feedback group
        /// remains.
        /// </summary>
        public void VipInfoChanged()
        {
            var uds = new ObservableCollection<GroupedKeyValueModel>();
            if(!(User.Shared().Plat() == "android" && User.Shared().IsDev()))
            {
                var group = new GroupedKeyValueModel();
                group.ShortName = "";
                group.LongName = "";
                string vipTime = "非VIP";
                // Expiry text appears only when VIP info exists and VipExp() is positive. out_time
                // is compared as a string, which orders correctly only for a fixed year-first
                // format, and any value sorting after the constant is shown as permanent VIP.
                if(User.Shared().vipInfo != null && User.Shared().VipExp() > 0)
                {
                    vipTime = User.Shared().vipInfo["out_time"].ToString();
                    if(vipTime.CompareTo("2120-01-01 00:00:00") > 0)
                        vipTime = "永久VIP";
                }    
                var userInfo = new KeyValueModel(){KeyStr = "会员到期时间", ValueStr = vipTime};
                group.Add(userInfo);
                userInfo = new KeyValueModel(){KeyStr = "恢复购买", ValueStr = ""};
                group.Add(userInfo);

                uds.Add(group);
            }
            var helpInfo = new GroupedKeyValueModel();
            helpInfo.ShortName = "";
            helpInfo.LongName = "";
            var keyValueModel = new KeyValueModel(){KeyStr = "关于", ValueStr = ""};
            helpInfo.Add(keyValueModel);
            keyValueModel = new KeyValueModel(){KeyStr = "问题/建议", ValueStr = ""};
            helpInfo.Add(keyValueModel);
            uds.Add(helpInfo);

            if(!(User.Shared().Plat() == "android" && User.Shared().IsDev()))
            {
                var setting = new GroupedKeyValueModel();
                setting.ShortName = "";
                setting.LongName = "";
                var userInfo = new KeyValueModel(){KeyStr = "性别", ValueStr = UserSex};
                setting.Add(userInfo);
                userInfo = new KeyValueModel(){KeyStr = "帐号", ValueStr = ""};
                setting.Add(userInfo);
                uds.Add(setting);
            }
            this.UserDatas = uds;
        }
        

        /// <summary>
        /// Bound to pull-to-refresh, so IsRefreshing is reset on both paths to stop the spinner.
        /// Without app config the alert is shown without being awaited and no request is made.
        /// </summary>
        public async void RefreshVipInfo()
        {
            if(User.Shared().appCfg == null){
                IsRefreshing = false;
                Shell.Current.DisplayAlert("提示", "未登录，请检查您的网络!", "确定");    
                return;
            }
            await User.Shared().VipInfoAsync();
            IsRefreshing = false;
        }

        /// <summary>
        /// Without app config no row opens anything; otherwise the row is matched by its key text.
        /// </summary>
        public async void OnItemClicked(KeyValueModel keyValue)
        {
            if(User.Shared().appCfg == null){
                await Shell.Current.DisplayAlert("提示", "未登录，请检查您的网络!", "确定");    
                return;
            }
            if(keyValue.KeyStr == "会员到期时间"){
                StorePage page = new StorePage();
                await Shell.Current.CurrentPage.Navigation.PushModalAsync(page);      
            }
            else if(keyValue.KeyStr == "关于")
            {
                // NewVer() 1 offers an optional update, 2 shows a single-button alert and then
                // opens the store whatever the reply, and any other value shows the current
                // version.
                if(User.Shared().NewVer() == 1)
                {
                    bool upgradeConfirm = await Shell.Current.CurrentPage.DisplayAlert("提示", "有新版本，是否更新", "更新", "取消");
                    if(upgradeConfirm)
                        DependencyService.Get<IExtService>().OpenAppStore("APP_STORE_ID");
                }else if(User.Shared().NewVer() == 2)
                {
                    await Shell.Current.CurrentPage.DisplayAlert("提示", "有新版本，是否更新", "更新");
                    DependencyService.Get<IExtService>().OpenAppStore("APP_STORE_ID");
                }
                else
                    await Shell.Current.CurrentPage.DisplayAlert("提示", "当前版本：" + User.CurVer(), "确定");
            }else if(keyValue.KeyStr == "恢复购买")
            {
                // The loading indicator stays up after this method returns; IsShowPayMsg is set
                // before RestorePayments is called.
                Utils.ShowLoading("恢复中...", false);
                User.Shared().IsShowPayMsg = true;
                DependencyService.Get<IExtService>().RestorePayments();
            }
            else if(keyValue.KeyStr == "问题/建议")
            {
                FeedbackPage curPage = new FeedbackPage();
                await Shell.Current.CurrentPage.Navigation.PushAsync(curPage);
            }
            else if(keyValue.KeyStr == "帐号")
            {
                AccountPage curPage = new AccountPage();
                await Shell.Current.CurrentPage.Navigation.PushAsync(curPage);
            }
        }

        
    }
}
