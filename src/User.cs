/*
 * Keeps one shared account object that talks to two remote services: the main service for
 * configuration, login, profile, orders and payment checks, and the tool service for conversion
 * uploads, status and downloads. One HttpClient is built on first use and carries the version and
 * platform headers on every request sent through it. A successful login adds the session id and
 * key headers to that client. Main-service replies are parsed as JSON objects whose integer
 * "status" of 1 means success; successful calls replace the cached appCfg, userInfo or vipInfo and
 * then invoke the listener delegates. Payment receipts wait in a persisted queue that PayCheck
 * works through one at a time, after a login or after a platform payment callback.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace FormatConvert_Mobile
{
    /// <summary>
    /// Reached through Shared(), so the constructor's work (restoring the queue and subscribing to
    /// payment callbacks) happens once for the shared instance.
    /// </summary>
    public class User
    {
        /// <summary>
        /// Header names for the session id and key, which are set only by a successful login, and
        /// for the client version, which is set once when the shared client is built.
        /// </summary>
        private static string HEADER_ID = "X-MB-Id";
        private static string HEADER_SKEY = "X-MB-Skey";
        private static string HEADER_VER = "X-MB-Ver";

        /// <summary>
        /// Base for every main-service endpoint; each request appends a relative path to it, so it
        /// must end with a slash, and MainUrlAsync may overwrite it with a cached or
        /// server-supplied value.
        /// </summary>
        public static string MainUrl = "https://sw.formathost.example/Formatconvert/";
        /// <summary>
        /// Base for the conversion upload, status and download endpoints.
        /// </summary>
        public static string ToolUrl = "https://tl.formathost.example/";
        /// <summary>
        /// Sent as a header by the shared client and again as a "ver" field in many request bodies.
        /// </summary>
        public static string ver = "1.0";     //Webapp version
        /// <summary>
        /// Sent only in the AppCfgAsync query string.
        /// </summary>
        public static string mk = "huawei";        //Market name defined in AppCfg

        /// <summary>
        /// Null until AppCfgAsync gets status 1; NewVer, NewVerMsg and NeedPj index it directly, so
        /// AppCfgAsync must have succeeded before they are called, while IsDev and IsShowWxPay
        /// check for null first.
        /// </summary>
        public JObject appCfg;
        /// <summary>
        /// Replaced by each successful login or account creation, then edited in place by
        /// ChangePhoneNo, BindMobile and ChangeInfo, which therefore need it to be non-null.
        /// </summary>
        public JObject userInfo;    //UserInfo
        public JObject vipInfo;     //VipInfo

        /// <summary>
        /// True while a receipt check request is in flight; PayCheck(JObject) returns at once while
        /// it is set.
        /// </summary>
        private bool bPayChecking;

        /// <summary>
        /// Takes no arguments; handlers read the updated state from the public fields after the
        /// change has been stored.
        /// </summary>
        public delegate void UserInfoEvent();
        public UserInfoEvent UserInfoDelegate;

        public delegate void VipInfoEvent();
        public VipInfoEvent VipInfoDelegate;

        /// <summary>
        /// Queue of pending receipt objects, each with "receipt" and "receiptType" strings,
        /// mirrored to the "locPayOrders" setting after every change; it stays null until it is
        /// restored from storage or the first receipt is queued.
        /// </summary>
        private JArray payOrders;
        /// <summary>
        /// Set by LoginAsync, LoginAccount and CreateAccount on success; PayCheck(JObject) does
        /// nothing until one of them has succeeded.
        /// </summary>
        private bool isLogined = false;

        /// <summary>
        /// Created by GetClient and reused by most requests, so the session headers added at login
        /// reach all later calls made through it.
        /// </summary>
        private HttpClient httpClient;  //HttpClient

        /// <summary>
        /// Gates every payment toast; PayCheck clears it once the receipt queue is empty.
        /// </summary>
        public bool IsShowPayMsg { get; set; }

        public User()
        {
            // An empty string is the "nothing stored" default, in which case payOrders stays null
            // until PayCheck(string, string) creates it.
            string payOrderStr = UserDefault.Shared().ObjectForKey("locPayOrders", "");
            if (payOrderStr != "") {
                payOrders = (JArray)JsonConvert.DeserializeObject(payOrderStr);
            }

            // OnPaymentCallback is static and works through Shared(), so the platform's payment
            // events reach the shared instance.
            DependencyService.Get<IExtService>().PayCallback += OnPaymentCallback;
            IsShowPayMsg = false;
        }
        public static User instance = null;

        /// <summary>
        /// Creates the instance on the first call and returns that same object on every later call.
        /// </summary>
        public static User Shared()
        {
            if (instance == null) {
                instance = new User();
            }
            return instance;
        }

        public static string CurVer()
        {
            return ver;
        }

        public int NewVer()
        {
            // Reads the "newVer" number from the loaded configuration.
            return (int)appCfg["newVer"];
        }

        public string NewVerMsg()
        {
            return (string)appCfg["newMsgs"];
        }

        public int VipExp()
        {
            // Returns 0 when no VIP data has been loaded yet.
            if (vipInfo is null) return 0;
            return (int)vipInfo["vip_exp"];
        }

        //男女
        public string Sex()
        {
            // The numeric "gander" field selects one of two fixed strings for 1 and 2; any other
            // value, and a missing userInfo, give the same fallback string.
            if (userInfo is null) return ("保密");
            switch ((int)userInfo["gander"]) {
                case 1:
                    return "男";
                case 2:
                    return "女";
                default:
                    return ("保密");
            }
        }

        //是否需要评价
        public bool NeedPj()
        {
            // The stored "pj" flag defaults to "0". The method returns true only when that flag
            // parses to 0, IsDev() is false and the configured score is positive. Example: flag
            // "0", IsDev false and score 3 give true; once the flag holds any non-zero number, the
            // result stays false.
            var pj = UserDefault.Shared().ObjectForKey("pj", "0");

            int score = (int)appCfg["score"];
            if (int.Parse(pj) == 0 && !IsDev() && score > 0) {
                return true;
            }
            return false;
        }

        //返回HttpClient实例
        private HttpClient GetClient()
        {
            // The first call builds and stores the client; later calls return the same object, so
            // its headers accumulate across calls.
            if (httpClient != null)
                return httpClient;

            httpClient = new HttpClient();
            // These headers are added only here, so changing ver or the platform after the first
            // request does not change what is sent.
            httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
            httpClient.DefaultRequestHeaders.Add(HEADER_VER, ver);
            httpClient.DefaultRequestHeaders.Add("plat", Plat());

            return httpClient;
        }

        /// <summary>
        /// 获取平台标识
        /// </summary>
        /// <returns></returns>
        public string Plat()
        {
            // Falls back to "ios" for any runtime other than Android and UWP.
            string plat = "ios";
            if (Device.RuntimePlatform == Device.Android) {
                plat = "android";
            }
            else if(Device.RuntimePlatform == Device.UWP) {
                plat = "uwp";
            }

            return plat;
        }

        //当Main链接失效时需要更新
        public async Task MainUrlAsync()
        {
            // A cached base URL wins and no request is made; otherwise the built-in base is asked
            // for a replacement, and status 1 stores the new value so later calls reuse it.
            // GetStringAsync throws when the HTTP status is not a success code.
            string cacheMainUrl = UserDefault.Shared().ObjectForKey("mainUrl", "");
            if (cacheMainUrl != "") {
                MainUrl = cacheMainUrl;
                return;
            }

            var httpClient = GetClient();
            var response = await httpClient.GetStringAsync(MainUrl + "Index/mainUrl?ver=" + ver);
            System.Console.WriteLine(response);

            var result = (JObject)JsonConvert.DeserializeObject(response);
            int flag = (int)(result["status"]);

            if (flag == 1) {
                MainUrl = result["main"].ToString();

                UserDefault.Shared().SetObject("mainUrl", MainUrl);
                UserDefault.Shared().Flush();
            }
        }

        //获取应用配置
        public async Task AppCfgAsync()
        {
            var httpClient = GetClient();
            // Any status other than 1 leaves appCfg as it was, which is null if no earlier call
            // succeeded.
            var response = await httpClient.GetStringAsync(MainUrl + "Index/appCfg?ver="+ver+"&plat="+Plat()+"&mk="+mk);
            System.Console.WriteLine(response);

            var result = (JObject)JsonConvert.DeserializeObject(response);
            int flag = (int)(result["status"]);

            if (flag == 1) {
                appCfg = (JObject)result["cfg"];
            }
        }


        /// <summary>
        /// 获取手机唯一识标
        /// </summary>
        /// <returns></returns>
        public async Task<string> GetDeviceId()
        {
            // Any exception from the platform lookup yields a new random GUID. That value differs
            // on every call, so in this case each request carries a different device id.
            string deviceId;
            try {
                deviceId = await DependencyService.Get<IExtService>().GetDeviceUuid();
            }
            catch(Exception) {
                deviceId = Guid.NewGuid().ToString();
            }
            return deviceId;
        }

        /// <summary>
        /// 删除账户
        /// </summary>
        public async Task<int> DelAccount()
        {
            // Sends only the platform name and relies on the session headers already on the shared
            // client; it returns the raw status and leaves userInfo, vipInfo and the stored login
            // type unchanged.
            var httpClient = GetClient();
            JObject args = new JObject();
            args.Add("plat", Plat());
            // StringContent sends the JSON text with the default text/plain media type; this body
            // style is used by every main-service POST in this class.
            HttpContent content = new StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8);
            var httpResponse = await httpClient.PostAsync(MainUrl + "User/delAccount", content);

            var response = await httpResponse.Content.ReadAsStringAsync();
            System.Console.WriteLine(response);
            var result = (JObject)JsonConvert.DeserializeObject(response);
            int resultCode = (int)(result["status"]);

            return resultCode;
        }

        /// <summary>
        /// 设备号登录
        /// </summary>
        /// <returns></returns>
        public async Task LoginAsync()
        {
            HttpClient httpClient = GetClient();
           
            JObject args = new JObject();
          
            // The device id is the key for this login, and "di" carries the Base64 device
            // description from DeviceInfoStr.
            string deviceId = await GetDeviceId();
            args.Add("deviceId", deviceId);
            args.Add("di", DeviceInfoStr());

            var httpResponse = await httpClient.PostAsync(MainUrl+"Account/deviceLogin", 
                new StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8));

            var response = await httpResponse.Content.ReadAsStringAsync();
            System.Console.WriteLine(response);

            var result = (JObject)JsonConvert.DeserializeObject(response);
            int resultCode = (int)(result["status"]);

            // Any status other than 1 leaves the cached info, the headers and isLogined untouched.
            if (resultCode == 1) {
                vipInfo = (JObject)result["vipInfo"];
                userInfo = (JObject)result["userInfo"];

                var session = (JObject)result["session"];

                string id = (string)session["id"];
                string skey = (string)session["skey"];

                // HttpHeaders.Add appends another value when the name already exists, so the old
                // session headers are removed first to keep exactly one id and one key after a
                // second login.
                httpClient.DefaultRequestHeaders.Remove(HEADER_ID);
                httpClient.DefaultRequestHeaders.Remove(HEADER_SKEY);

                httpClient.DefaultRequestHeaders.Add(HEADER_ID, id);
                httpClient.DefaultRequestHeaders.Add(HEADER_SKEY, skey);

                UserDefault.Shared().SetObject("loginType", "device");
                isLogined = true;

                // Both listeners run only after userInfo and vipInfo have been replaced, so each
                // one sees the complete new state.
                if (this.UserInfoDelegate != null) {
                    this.UserInfoDelegate.Invoke();
                }

                if (this.VipInfoDelegate != null) {
                    this.VipInfoDelegate.Invoke();
                }

                // One waiting receipt is resumed. The head is taken out and the shortened queue is
                // saved before the check starts; when its request finishes, PayCheck moves on to
                // whatever is then at the head.
                if (payOrders != null && payOrders.Count > 0) {
                    JObject orderObj = (JObject)payOrders.First;
                    payOrders.Remove(orderObj);

                    UserDefault.Shared().SetObject("locPayOrders", JsonConvert.SerializeObject(payOrders));
                    UserDefault.Shared().Flush();


                    // PayCheck's later Remove of this order finds nothing, because it has already
                    // been removed above.
                    PayCheck(orderObj);
                }

            }
        }

        /// <summary>
        /// 刷新VIP信息
        /// </summary>
        /// <returns></returns>
        public async Task VipInfoAsync()
        {
            // Sends the device id and platform, but no session-specific fields.
            HttpClient httpClient = GetClient();

            JObject args = new JObject();

            string deviceId = await GetDeviceId();
            args.Add("deviceId", deviceId);
            args.Add("plat", Plat());

            var httpResponse = await httpClient.PostAsync(MainUrl + "User/vipInfo", new StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8));
            var response = await httpResponse.Content.ReadAsStringAsync();
            System.Console.WriteLine(response);

            var result = (JObject)JsonConvert.DeserializeObject(response);
            int resultCode = (int)(result["status"]);

            if (resultCode == 1) {
                // Only vipInfo is replaced, yet both listeners fire, the VIP listener first.
                vipInfo = (JObject)result["vipInfo"];

                if (this.VipInfoDelegate != null) {
                    this.VipInfoDelegate.Invoke();
                }

                if (this.UserInfoDelegate != null) {
                    this.UserInfoDelegate.Invoke();
                }
            }
        }

        /// <summary>
        /// 获取手机号
        /// </summary>
        /// <returns></returns>
        public string PhoneNo()
        {
            // Returns null before any login has stored userInfo.
            if (userInfo == null) return null;

            return (string)userInfo["mobile"];
        }

        /// <summary>
        /// 是否可以开发
        /// </summary>
        /// <returns></returns>
        public bool IsDev()
        {
            // The stored "dis" flag defaults to "0". Before the configuration is loaded, only that
            // flag decides the result; after loading, the configured "dis" must also be 0.
            // Example: flag "0" with configured dis 1 gives false, and flag "0" with no
            // configuration yet gives true.
            var dis = UserDefault.Shared().ObjectForKey("dis", "0");
            bool ret = (int.Parse(dis) == 0);

            if (appCfg is null) return ret;

            int apiOpen = (int)appCfg["dis"];
            return apiOpen == 0 && ret;
        }

        /// <summary>
        /// 是否开通会员
        /// </summary>
        /// <returns></returns>
        public bool IsVip()
        {
            // Returns false when no VIP data has been loaded.
            if (vipInfo == null) return false;
            
            var outTime = (string)vipInfo["out_time"];
            var curTime = (string)vipInfo["cur_time"];

            // The format matches the server's time strings; with fixed-width, zero-padded fields
            // ordered from year down to second, ordinal string order equals time order.
            var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // Both the server's current time and the device clock must be earlier than the expiry,
            // so a device clock set past the expiry also reports no membership.
            if (curTime.CompareTo(outTime) < 0 && now.CompareTo(outTime) < 0) {
                return true;
            }
            return false;
        }
    
        /// <summary>
        /// 是否显示微信支付渠道
        /// </summary>
        /// <returns></returns>
        public bool IsShowWxPay()
        {
            // False until the configuration is loaded; after that, true only when "wx" equals 1.
            if (appCfg is null) return false;

            return (1 == (int)appCfg["wx"]);
        }

        /// <summary>
        /// 登录账户
        /// </summary>
        /// <param name="account"></param>
        /// <param name="code"></param>
        /// <returns></returns>
        public async Task<int> LoginAccount(string account, string code = null)
        {
            // An empty account leaves out "pno", and the "cd" and "di" fields are sent only when a
            // code is given. On failure the method falls back to LoginAsync, but it still returns
            // the status of the account attempt.
            HttpClient httpClient = GetClient();

            JObject args = new JObject();
            string deviceId = await GetDeviceId();
            args.Add("deviceId", deviceId);
            if (account != "") args.Add("pno", account);
            if (code != null) {
                args.Add("cd", code);
                args.Add("di", DeviceInfoStr());
            }

            var httpResponse = await httpClient.PostAsync(MainUrl + "Account/loginPhone", new StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8));
            var response = await httpResponse.Content.ReadAsStringAsync();
            System.Console.WriteLine(response);

            var result = (JObject)JsonConvert.DeserializeObject(response);
            int resultCode = (int)(result["status"]);

            if (resultCode == 1) {
                vipInfo = (JObject)result["vipInfo"];
                userInfo = (JObject)result["userInfo"];

                var session = (JObject)result["session"];

                string id = (string)session["id"];
                string skey = (string)session["skey"];

                // Same replace-not-append header handling as in LoginAsync.
                httpClient.DefaultRequestHeaders.Remove(HEADER_ID);
                httpClient.DefaultRequestHeaders.Remove(HEADER_SKEY);

                httpClient.DefaultRequestHeaders.Add(HEADER_ID, id);
                httpClient.DefaultRequestHeaders.Add(HEADER_SKEY, skey);

                // The login type and account are flushed here so they are written to storage at
                // once.
                UserDefault.Shared().SetObject("loginType", "account");
                UserDefault.Shared().SetObject("account", account);
                UserDefault.Shared().Flush();

                isLogined = true;

                if (this.UserInfoDelegate != null) {
                    this.UserInfoDelegate.Invoke();
                }

                if (this.VipInfoDelegate != null) {
                    this.VipInfoDelegate.Invoke();
                }

                // Same one-receipt resume as in LoginAsync.
                if (payOrders != null && payOrders.Count > 0) {
                    JObject orderObj = (JObject)payOrders.First;
                    payOrders.Remove(orderObj);

                    UserDefault.Shared().SetObject("locPayOrders", JsonConvert.SerializeObject(payOrders));
                    UserDefault.Shared().Flush();

                    PayCheck(orderObj);
                }
            } else {
                // A failed account login falls back to a device login, so the client can still end
                // up with a session.
                await LoginAsync();
            }

            return resultCode;
        }

        /// <summary>
        /// 创建账户
        /// </summary>
        /// <returns></returns>
        public async Task<int> CreateAccount(string account, string code)
        {
            // Same success handling as LoginAccount, except that no pending receipt is resumed and
            // a failure triggers no device-login fallback.
            HttpClient httpClient = GetClient();

            JObject args = new JObject();
            string deviceId = await GetDeviceId();
            args.Add("deviceId", deviceId);
            args.Add("pno", account);
            args.Add("cd", code);
            args.Add("di", DeviceInfoStr());

            var httpResponse = await httpClient.PostAsync(MainUrl + "Account/createAccount", new StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8));
            var response = await httpResponse.Content.ReadAsStringAsync();
            System.Console.WriteLine(response);

            var result = (JObject)JsonConvert.DeserializeObject(response);
            int resultCode = (int)(result["status"]);

            if (resultCode == 1) {
                vipInfo = (JObject)result["vipInfo"];
                userInfo = (JObject)result["userInfo"];

                var session = (JObject)result["session"];

                string id = (string)session["id"];
                string skey = (string)session["skey"];

                httpClient.DefaultRequestHeaders.Remove(HEADER_ID);
                httpClient.DefaultRequestHeaders.Remove(HEADER_SKEY);

                httpClient.DefaultRequestHeaders.Add(HEADER_ID, id);
                httpClient.DefaultRequestHeaders.Add(HEADER_SKEY, skey);

                UserDefault.Shared().SetObject("loginType", "account");
                UserDefault.Shared().SetObject("account", account);
                UserDefault.Shared().Flush();
                
                isLogined = true;

                if (this.UserInfoDelegate != null) {
                    this.UserInfoDelegate.Invoke();
                }

                if (this.VipInfoDelegate != null) {
                    this.VipInfoDelegate.Invoke();
                }
            }

            return resultCode;
        }

        /// <summary>
        /// 检查手机号是否已绑定
        /// </summary>
        /// <param name="phoneNo"></param>
        /// <returns></returns>
        public async Task<int> CheckPhoneNo(string phoneNo)
        {
            // Returns the raw server status; local state is not changed.
            HttpClient httpClient = GetClient();

            JObject args = new JObject();
            args.Add("pno", phoneNo);

            var httpResponse = await httpClient.PostAsync(MainUrl + "User/checkPhoneNo", new StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8));
            var response = await httpResponse.Content.ReadAsStringAsync();
            System.Console.WriteLine(response);

            var result = (JObject)JsonConvert.DeserializeObject(response);
            int resultCode = (int)result["status"];

            return resultCode;
        }

        /// <summary>
        /// 发送验证码
        /// </summary>
        /// <param name="phoneNo"></param>
        /// <param name="needCheckSelf"></param>
        /// <returns></returns>
        public async Task<string> VerifyCode(string phoneNo, bool needCheckSelf = true)
        {
            // Returns null on success and the server's "msg" otherwise; that message can itself be
            // null if the reply has none. "csf" carries the needCheckSelf flag as a JSON boolean.
            HttpClient httpClient = GetClient();

            JObject args = new JObject();
            args.Add("pno", phoneNo);
            args.Add("csf", needCheckSelf);

            var httpResponse = await httpClient.PostAsync(MainUrl + "User/verify", new StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8));
            var response = await httpResponse.Content.ReadAsStringAsync();
            System.Console.WriteLine(response);

            var result = (JObject)JsonConvert.DeserializeObject(response);
            int resultCode = (int)result["status"];

            if (resultCode == 1) {
                return null;
            }
            return (string)result["msg"];
        }

        /// <summary>
        /// 更换手机号
        /// </summary>
        /// <param name="phoneNo"></param>
        /// <param name="verifyCode"></param>
        /// <param name="step"></param>
        /// <returns></returns>
        public async Task<string> ChangePhoneNo(string phoneNo, string verifyCode, int step)
        {
            // Like VerifyCode, it returns null on success and the server's "msg" otherwise.
            HttpClient httpClient = GetClient();

            JObject args = new JObject();
            args.Add("pno", phoneNo);
            args.Add("step", step);
            args.Add("cd", verifyCode);

            // Only step 1 sends the device id and device info. Only a successful step 1 updates
            // the cached mobile, and tells the user-info listener when one is set.
            if (step == 1) {
                args.Add("did", await GetDeviceId());
                args.Add("di", DeviceInfoStr());
            }

            var httpResponse = await httpClient.PostAsync(MainUrl + "User/changePhoneNo", new StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8));
            var response = await httpResponse.Content.ReadAsStringAsync();
            System.Console.WriteLine(response);

            var result = (JObject)JsonConvert.DeserializeObject(response);
            int resultCode = (int)result["status"];

            if (resultCode == 1) {
                if (step == 1) {
                    // This needs userInfo from an earlier login; only the cached mobile is
                    // changed, the stored account name is not.
                    userInfo["mobile"] = phoneNo;
                    if (this.UserInfoDelegate != null) {
                        this.UserInfoDelegate.Invoke();
                    }
                }

                return null;
            }
            return (string)result["msg"];
        }

        /// <summary>
        /// 设备信息
        /// </summary>
        /// <returns></returns>
        static public string DeviceInfoStr()
        {
            // Collects seven device properties into a JSON object, then Base64-encodes its UTF-8
            // bytes so the whole description travels as one plain string field ("di").
            JObject dObj = new JObject();
            dObj.Add("DeviceType", DeviceInfo.DeviceType.ToString());
            dObj.Add("Idiom", DeviceInfo.Idiom.ToString());
            dObj.Add("Manufacturer", DeviceInfo.Manufacturer);
            dObj.Add("Model", DeviceInfo.Model);
            dObj.Add("Name", DeviceInfo.Name);
            dObj.Add("Platform", DeviceInfo.Platform.ToString());
            dObj.Add("Version", DeviceInfo.VersionString);

            var str = JsonConvert.SerializeObject(dObj);
            return Convert.ToBase64String(System.Text.UTF8Encoding.UTF8.GetBytes(str));
        }

        /// <summary>
        /// 为设备绑定手机号
        /// </summary>
        /// <param name="phoneNo"></param>
        /// <param name="verifyCode"></param>
        /// <returns></returns>
        public async Task<int> BindMobile(string phoneNo, string verifyCode)
        {
            // The device id and device description are always sent here, unlike ChangePhoneNo,
            // where they are sent only for step 1.
            HttpClient httpClient = GetClient();

            JObject args = new JObject();
            args.Add("pno", phoneNo);
            args.Add("cd", verifyCode);

            args.Add("did", await GetDeviceId());
            args.Add("di", DeviceInfoStr());

            var httpResponse = await httpClient.PostAsync(MainUrl + "User/bindMobile", new StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8));
            var response = await httpResponse.Content.ReadAsStringAsync();
            System.Console.WriteLine(response);

            var result = (JObject)JsonConvert.DeserializeObject(response);
            int resultCode = (int)result["status"];

            // On success the cached mobile is set, only the user listener fires, and the stored
            // login type switches to account with the phone number as the account name, flushed
            // right away.
            if (resultCode == 1) {
                userInfo["mobile"] = phoneNo;

                if (this.UserInfoDelegate != null) {
                    this.UserInfoDelegate.Invoke();
                }

                UserDefault.Shared().SetObject("loginType", "account");
                UserDefault.Shared().SetObject("account", phoneNo);
                UserDefault.Shared().Flush();
            }

            return resultCode;
        }

        /// <summary>
        /// 更改资料
        /// </summary>
        /// <param name="key"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public async Task ChangeInfo(string key, JToken val)
        {
            // The key is sent twice: as the "argName" value and as the property that holds the new
            // value. Example: key "k" with value 5 gives {"argName":"k","k":5}. JObject.Add throws
            // when the key is itself "argName", because the property would be added twice.
            HttpClient httpClient = GetClient();

            JObject args = new JObject();
            args.Add("argName", key);
            args.Add(key, val);

            var httpResponse = await httpClient.PostAsync(MainUrl + "User/changeInfo", new StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8));
            var response = await httpResponse.Content.ReadAsStringAsync();
            System.Console.WriteLine(response);

            var result = (JObject)JsonConvert.DeserializeObject(response);
            int resultCode = (int)result["status"];

            if (resultCode == 1) {
                // Only a successful reply changes the cached userInfo; this needs userInfo to have
                // been set by a login.
                userInfo[key] = val;

                if (this.UserInfoDelegate != null) {
                    this.UserInfoDelegate.Invoke();
                }
            }
        }

        /// <summary>
        /// The list must be non-null; an empty list leaves the "imgs" field out. The caller is not
        /// told whether the server accepted the message.
        /// </summary>
        public async Task Suggest(string msg, List<string> imgs)
        {
            HttpClient httpClient = GetClient();

            JObject args = new JObject();
            args.Add("msg", msg);
            args.Add("ver", User.ver);
            if (imgs.Count > 0) {
                JArray imgsArray = new JArray();
                foreach(var img in imgs) {
                    imgsArray.Add(img);
                }
                args.Add("imgs", imgsArray);
            }

            var httpResponse = await httpClient.PostAsync(MainUrl + "User/suggest", new StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8));
            var response = await httpResponse.Content.ReadAsStringAsync();
            System.Console.WriteLine(response);

            var result = (JObject)JsonConvert.DeserializeObject(response);
            int resultCode = (int)result["status"];
        }

        /// <summary>
        /// 微信订单信息
        /// </summary>
        /// <param name="callback"></param>
        /// <returns></returns>
        public async Task wxOrderInfo(string proId, Action<string> callback)
        {
            // With status 1, the loading indicator is hidden first, and then the four signing
            // values go to the platform payment call, which later invokes the callback. Any other
            // status calls the callback with "-1" at once.
            HttpClient httpClient = GetClient();
            JObject args = new JObject();
            args.Add("plat", Plat());
            args.Add("ver", ver);
            args.Add("pid", proId);

            var httpResponse = await httpClient.PostAsync(MainUrl + "User/wxOrderInfo",
                new StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8));

            var response = await httpResponse.Content.ReadAsStringAsync();
            System.Console.WriteLine(response);

            var result = (JObject)JsonConvert.DeserializeObject(response);
            int resultCode = (int)result["status"];

            if (resultCode == 1) {
                string prepayId = (string)result["prepay_id"];
                string nonceStr = (string)result["nonce_str"];
                string timestamp = (string)result["timestamp"];
                string paySign = (string)result["pay_sign"];

                await Utils.HideLoading(true);
               
                DependencyService.Get<IExtService>().PayByWx(prepayId, nonceStr, timestamp, paySign, callback);
            } else {
                callback("-1");
            }
        }

        /// <summary>
        /// 支付宝订单信息
        /// </summary>
        /// <param name="callback"></param>
        /// <returns></returns>
        public async Task AliOrderInfo(string proId, Action<string> callback)
        {
            // Same shape as wxOrderInfo, but the platform call gets a single order string, and a
            // failed reply calls the callback with "1", not "-1".
            HttpClient httpClient = GetClient();
            JObject args = new JObject();
            args.Add("plat", Plat());
            args.Add("ver", ver);
            args.Add("pid", proId);

            var httpResponse = await httpClient.PostAsync(MainUrl + "User/aliOrderInfo",
                new StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8));

            var response = await httpResponse.Content.ReadAsStringAsync();
            System.Console.WriteLine(response);

            var result = (JObject)JsonConvert.DeserializeObject(response);
            int resultCode = (int)result["status"];

            if (resultCode == 1) {
                string orderInfo = (string)result["orderInfo"];
                string out_trade_no = (string)result["out_trade_no"];

                DependencyService.Get<IExtService>().PayByAli(orderInfo, callback);
            } else {
                callback("1");
            }
        }

        /// <summary>
        /// Android支付后由Android主动发起查询 并用callback返回
        /// </summary>
        /// <param name="payType"></param>
        /// <param name="callback"></param>
        /// <returns></returns>
        public async Task PayCheckForAndroid(string payType, Action<bool> callback)
        {
            // Uses the same endpoint as PayCheck but sends no receipt, only the pay type as "mk".
            // Status 1 refreshes vipInfo and the VIP listener before the callback receives true;
            // any other status gives false.
            HttpClient httpClient = GetClient();
            JObject args = new JObject();
            args.Add("plat", Plat());
            args.Add("ver", ver);
            args.Add("mk", payType);

            var httpResponse = await httpClient.PostAsync(MainUrl + "User/payCheck",
                new StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8));

            var response = await httpResponse.Content.ReadAsStringAsync();
            System.Console.WriteLine(response);

            var result = (JObject)JsonConvert.DeserializeObject(response);
            int resultCode = (int)result["status"];

            bool res = resultCode == 1;
            if (res) {
                vipInfo = (JObject)result["vipInfo"];
                if (this.VipInfoDelegate != null) {
                    this.VipInfoDelegate.Invoke();
                }
            }

            callback(res);
        }

        /// <summary>
        /// 上传文件
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public async Task<string> UploadFile(string filePath)
        {
            // The whole file is read into memory and always uploaded under the part name "file"
            // with the same fixed file name; the raw reply text is returned without parsing.
            HttpClient httpClient = GetClient();
            var content = new MultipartFormDataContent();
            content.Add(new ByteArrayContent(System.IO.File.ReadAllBytes(filePath)), "file", "123.png");

            var result = await (await httpClient.PostAsync(MainUrl + "User/uploadFile", content)).Content.ReadAsStringAsync();
            System.Console.WriteLine(result);
            return result;
        }

        /// <summary>
        /// 创建一个任务
        /// </summary>
        /// <param name="srcFile"></param>
        /// <param name="distType"></param>
        /// <param name="extArg"></param>
        /// <returns></returns>
        public async Task<JObject> CreateTask(string srcFile, string distType, string extArg)
        {
            // Builds the conversion request from the platform, version, source path, target type
            // and extra argument.
            HttpClient httpClient = GetClient();
            JObject args = new JObject();
            args.Add("plat", Plat());
            args.Add("ver", ver);
            args.Add("operate", "formatconvert");
            args.Add("src", srcFile);
            args.Add("dist", distType);
            args.Add("extArg", extArg);
            // The uid hashes the source file's digest followed by the JSON of the fields added so
            // far; it is computed before it is added, so it does not include itself.
            args.Add("uid", ThumbManager.md5(Utils.GetMD5FromFile(srcFile) + JsonConvert.SerializeObject(args)));

            var httpResponse = await httpClient.PostAsync(MainUrl + "User/pid",
                new StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8));

            var response = await httpResponse.Content.ReadAsStringAsync();
            System.Console.WriteLine(response);

            // Returns the parsed reply whatever its status, and leaves the status check to the
            // caller.
            return (JObject)JsonConvert.DeserializeObject(response);
        }

        /// <summary>
        /// 为服务端最上传文件
        /// </summary>
        /// <returns></returns>
        public async Task<int> UploadTaskFile(string tid, string filePath)
        {
            // The size is in MiB: for example, a 300 MiB file returns -1 without being read, while
            // a 200 MiB file is still uploaded.
            FileInfo fi = new FileInfo(filePath);
            float fileSize = fi.Length/1024f/1024f;
            System.Console.WriteLine("file size = {0}M", fileSize);
            if (fileSize > 200) { //超大限制文件
                return -1;
            }

            string fileName = Path.GetFileName(filePath);
            string suffix = Path.GetExtension(filePath);
            HttpClient httpClient = GetClient();
            var content = new MultipartFormDataContent();
            // The upload is named with the task id plus the original extension: for example, tid
            // "a1" and "x.docx" give "a1.docx". The shared client's version, platform and any
            // session headers are sent to the tool service too.
            content.Add(new ByteArrayContent(System.IO.File.ReadAllBytes(filePath)), "files[]", tid + suffix);

            var response = await httpClient.PostAsync(ToolUrl+"ufbd/" + tid, content);
            System.Console.WriteLine(response);

            // 0 means HTTP 200, and 1 means any other HTTP status; a thrown network error is not
            // turned into a code.
            if(response.StatusCode == HttpStatusCode.OK) {
                return 0;
            }
            return 1;
        }

        /// <summary>
        /// 检查任务完成状态
        /// </summary>
        /// <param name="tid"></param>
        /// <returns></returns>
        public async Task<JObject> CheckTaskResult(string tid, string fileType)
        {
            using HttpClient httpClient = new HttpClient();
            // A separate short-lived client is used, so none of the shared client's version,
            // platform or session headers are sent; the fields go as a form-encoded body.
            httpClient.DefaultRequestHeaders.Add("Accept", "application/x-www-form-urlencoded");
            var dict = new Dictionary<string, string>();
            dict.Add("plat", Plat());
            dict.Add("ver", ver);
            dict.Add("pid", tid);
            dict.Add("fileType", fileType);

            bPayChecking = true;
            var response = await httpClient.PostAsync(ToolUrl + "ret/ry", new FormUrlEncodedContent(dict));

            // A non-200 reply gives null; a 200 reply is parsed and returned whatever it contains.
            if (response.StatusCode == HttpStatusCode.OK) {
                var retStr = await response.Content.ReadAsStringAsync();
                System.Console.WriteLine(retStr);

                return (JObject)JsonConvert.DeserializeObject(retStr);
            }
            return null;
        }

        /// <summary>
        /// 下载转换完成的文件
        /// </summary>
        /// <param name="tid"></param>
        /// <param name="localFile"></param>
        /// <returns></returns>
        public async Task<bool> DownloadTaskFile(string tid, string localFile)
        {
            // Uses its own client with no custom headers. File.Create truncates any existing file
            // at localFile, and the file is created only when the response has a success status;
            // otherwise the method returns false and leaves the disk unchanged.
            Uri uri = new Uri(ToolUrl + "getFile/" + tid);
            using var httpClient = new HttpClient();
            using var response = await httpClient.GetAsync(uri);

            if (response.IsSuccessStatusCode) {
                using (var fs = File.Create(localFile)) {
                    using System.IO.Stream stream = await response.Content.ReadAsStreamAsync();
                    stream.CopyTo(fs);

                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 支付验证
        /// </summary>
        /// <param name="orderObj"></param>
        /// <returns></returns>
        public async Task PayCheck(JObject orderObj)
        {
            // Nothing is sent before a login or while another check is running; in that case the
            // order stays wherever it is in the queue.
            if (!isLogined || bPayChecking)
                return;

            // Reads the two strings stored when the order was queued.
            var receipt = (string)orderObj["receipt"];
            var receiptType = (string)orderObj["receiptType"];

            HttpClient httpClient = GetClient();
            JObject args = new JObject();
            string deviceId = await GetDeviceId();
            args.Add("deviceId", deviceId);
            args.Add("plat", Plat());
            args.Add("receipt", receipt);
            args.Add("receiptType", receiptType);
            args.Add("ver", ver);

            // Set just before the request so that any PayCheck call made while it is in flight
            // returns early.
            bPayChecking = true;

            var httpResponse = await httpClient.PostAsync(MainUrl + "User/payCheck",
                new StringContent(JsonConvert.SerializeObject(args), Encoding.UTF8));

            var response = await httpResponse.Content.ReadAsStringAsync();
            System.Console.WriteLine(response);

            var result = (JObject)JsonConvert.DeserializeObject(response);
            int resultCode = (int)result["status"];

            string msg = (string)result["msg"];
            // A successful check replaces vipInfo and tells the VIP listener; the server message,
            // if any, is shown as a toast either way, but only when IsShowPayMsg is set.
            if (resultCode == 1) {
                vipInfo = (JObject)result["vipInfo"];

                if (this.VipInfoDelegate != null) {
                    this.VipInfoDelegate.Invoke();
                }

                //显示VIP到期时间
                if (msg != null && IsShowPayMsg) {
                    // The toast is delayed by half a second, and the timer callback returns false
                    // so that it runs only once.
                    Device.StartTimer(TimeSpan.FromSeconds(0.5), () =>
                    {
                        Plugin.Toast.CrossToastPopUp.Current.ShowToastSuccess(msg);
                        return false;
                    });
                }
            } else {
                if (msg != null && IsShowPayMsg) {
                    Device.StartTimer(TimeSpan.FromSeconds(0.5), () =>
                    {
                        Plugin.Toast.CrossToastPopUp.Current.ShowToastError(msg);
                        return false;
                    });
                }
            }

            // The flag is cleared before the next queued order is started, so that call is not
            // rejected.
            bPayChecking = false;

            // The order is dropped whether the check succeeded or failed, and the shortened queue
            // is saved; payOrders is non-null on both paths that lead here.
            payOrders.Remove(orderObj);

            UserDefault.Shared().SetObject("locPayOrders", JsonConvert.SerializeObject(payOrders));
            UserDefault.Shared().Flush();

            // Each finished check starts the next one with the new head of the queue, so a backlog
            // drains one request at a time. When the queue is empty, IsShowPayMsg is cleared so
            // that later background checks stay silent.
            if (payOrders.Count > 0) {
                PayCheck((JObject)payOrders.First);
            }
            else {
                IsShowPayMsg = false;
            }
        }

        /// <summary>
        /// 支付验收
        /// </summary>
        /// <param name="receipt"></param>
        /// <param name="receiptType"></param>
        /// <returns></returns>
        public async Task PayCheck(string receipt, string receiptType)
        {
            // The receipt is added to the end of the queue and saved before any request, so it
            // stays stored until a check removes it.
            if (payOrders == null) {
                payOrders = new JArray();
            }

            JObject orderObj = new JObject();
            orderObj.Add("receipt", receipt);
            orderObj.Add("receiptType", receiptType);

            payOrders.Add(orderObj);

            UserDefault.Shared().SetObject("locPayOrders", JsonConvert.SerializeObject(payOrders));
            UserDefault.Shared().Flush();

            // This checks the new order at once, even when older orders are still queued ahead of
            // it.
            await PayCheck(orderObj);
        }

        /// <summary>
        /// 支付回复
        /// </summary>
        /// <param name="jsonStr"></param>
        public static async void OnPaymentCallback(string jsonStr)
        {
            // Platform payment events arrive here as JSON with a "flag" field; "showTip",
            // "payFailed", "restoreFailed" and "payCheck" are handled, and any other flag is
            // ignored. Each branch acts on the shared instance.
            System.Console.WriteLine(jsonStr);
            JObject resObj = (JObject)JsonConvert.DeserializeObject(jsonStr);
            string flag = (string)resObj["flag"];

            if (flag == "showTip" && resObj.ContainsKey("msg")) {
                var msg = (string)resObj["msg"];
                // An empty or missing message shows nothing.
                if(msg != null && msg != "" && User.Shared().IsShowPayMsg) {
                    Plugin.Toast.CrossToastPopUp.Current.ShowToastMessage(msg);
                }
            } else if (flag == "payFailed") {
                // The hide call is not awaited, so the toast timer below is scheduled without
                // waiting for the indicator to close.
                _ = Utils.HideLoading(true);

                var msg = (string)resObj["msg"];
                if (msg != null && msg != "" && User.Shared().IsShowPayMsg) {
                    // The toast waits half a second and is then marshalled to the main thread,
                    // because the timer callback may not run there.
                    Device.StartTimer(TimeSpan.FromSeconds(0.5), () =>
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            Plugin.Toast.CrossToastPopUp.Current.ShowToastError(msg);
                        });
                        return false;
                    });
                }
            } else if (flag == "restoreFailed") {
                // When IsShowPayMsg is false, the restore failure is ignored and the loading
                // indicator is left as it is.
                if (User.Shared().IsShowPayMsg) {
                    await Utils.HideLoading(false);
                    Plugin.Toast.CrossToastPopUp.Current.ShowToastError("恢复失败！");
                }
            } else if (flag == "payCheck") {
                if (User.Shared().IsShowPayMsg) {
                    Utils.ShowLoading("处理订单中...");
                }

                // The receipt type comes from the "old" field, and the receipt text comes from
                // "receipt".
                var receiptType = (string)resObj["old"];
                var receipt = (string)resObj["receipt"];

                // Queues the receipt and waits for its check; the loading indicator is hidden
                // afterward whatever the result.
                await User.Shared().PayCheck(receipt, receiptType);

                _ = Utils.HideLoading();
            }
        }
    }
}
