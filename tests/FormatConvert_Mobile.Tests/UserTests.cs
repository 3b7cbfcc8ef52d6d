/*
 * Drives user journeys end to end. Each test starts the app through AppHarness against a stub
 * server, signs in, and taps and types on labelled controls. It then checks screen text, toasts,
 * what the platform extension opened and what the server recorded, such as sent SMS codes,
 * suggestions and pay checks. StartOnTheUserPage is the common entry point, and SmsCode reads the
 * code the server sent. Tests that need state across a restart keep the data folder and server and
 * start a second harness on them.
 */
using FormatConvert_Mobile;
using FormatConvert_Mobile.Views;
using Newtonsoft.Json.Linq;

namespace FormatConvert_Mobile.Tests
{
    public class UserTests
    {
        /// <summary>
        /// On iOS the store opens right after sign-in, so it is closed before the 我的 tab is tapped.
        /// A caller can pass its own server to reuse it for a later start.
        /// </summary>
        static async Task<AppHarness> StartOnTheUserPage(string platform = "Android", FormatConvert.StubServer.StubServer server = null)
        {
            var app = await AppHarness.StartAsync(platform, server: server);
            await app.SignedIn();
            if (platform == "iOS")
                await app.Tap("button 关闭");
            await app.Tap("tab 我的");
            return app;
        }

        static async Task<string> SmsCode(AppHarness app, string phone)
        {
            // The code is sent after the tap, so the helper waits until the server has one for
            // this number instead of reading null.
            await app.Phone.WaitFor(() => app.Server.CodeSentTo(phone) != null);
            return app.Server.CodeSentTo(phone);
        }

        [Fact]
        public async Task J11_TheUserPageShowsTheUserRefreshesSignsInAgainAndOpensAboutPrivacyAndTerms()
        {
            await using var app = await StartOnTheUserPage();
            string id = (string)User.Shared().userInfo["userId"];
            // The user ID appears twice on the line, before its ID: label and after it.
            Assert.Contains($"defaulthead.png {id} ID:{id}", (await app.Screen()).Text);
            Assert.Contains("会员到期时间 非VIP", (await app.Screen()).Text);

            // After the server marks this device VIP, pull to refresh reloads the user, and the
            // expiry date one year ahead appears.
            app.Server.MakeVip(await app.Phone.Ext.GetDeviceUuid());
            await app.Tap("pull to refresh");
            await app.Phone.WaitFor(() => Screen.Current().Text.Contains("会员到期时间 " + DateTime.Now.AddYears(1).ToString("yyyy-MM-dd")));

            // With userInfo cleared, tapping the ID line signs in again and brings back the same
            // user ID.
            User.Shared().userInfo = null;
            await app.Tap("ID:" + id);
            await app.Phone.WaitFor(() => (string)User.Shared().userInfo?["userId"] == id);

            // Until the config is reloaded with newVer set, About only shows the current version.
            // After that it offers an update: 取消 opens nothing, and 更新 opens the app store entry.
            await app.Tap("关于");
            await app.Answer("当前版本：1.0", "确定");
            app.Server.Config["newVer"] = 1;
            await app.Phone.Run(() => User.Shared().AppCfgAsync());
            await app.Tap("关于");
            await app.Answer("有新版本，是否更新", "取消");
            Assert.Null(app.Phone.Ext.LastOpened);
            await app.Tap("关于");
            await app.Answer("有新版本，是否更新", "更新");
            Assert.Equal("app store: APP_STORE_ID", app.Phone.Ext.LastOpened);
            // With newVer 2 the update prompt appears with different text, and it is answered with
            // 更新.
            app.Server.Config["newVer"] = 2;
            await app.Phone.Run(() => User.Shared().AppCfgAsync());
            await app.Tap("关于");
            await app.Answer("有新版本，是否更新  (1) 更新", "更新");

            // The privacy and terms buttons open their pages through the platform extension, which
            // records the last opened address.
            await app.Tap("button 隐私政策");
            Assert.Equal("https://service.example/Formatconvert/Service/ayszc", app.Phone.Ext.LastOpened);
            await app.Tap("button 服务条款");
            Assert.Equal("https://service.example/Formatconvert/Service/afutk", app.Phone.Ext.LastOpened);
        }

        [Fact]
        public async Task J12_AnAccountIsMadeWithAnSmsCodeAWrongCodeFailsAndTheSavedAccountSignsInAtTheNextStart()
        {
            string dataDir;
            await using var server = await FormatConvert.StubServer.StubServer.StartAsync();
            // The first harness shares its server with the second, and the data folder is kept, so
            // the restart finds the account saved by this sign-in.
            await using (var app = await StartOnTheUserPage(server: server))
            {
                dataDir = app.DataDir;                await app.Tap("button 帐号登录");
                // Tapping 登录 with both fields empty only raises a warning toast.
                await app.Tap("button 登录");
                await app.Toast("warning: 请输入手机号和验证码!");
                await app.Type("手机号", "13800001111");
                await app.Tap("button 获取验证码");
                string code = await SmsCode(app, "13800001111");
                // Types a code that always differs from the real one, so this attempt fails with
                // 登录失败.
                await app.Type("验证码", code == "111111" ? "222222" : "111111");
                await app.Tap("button 登录");
                await app.Toast("error: 登录失败");
                await app.Type("验证码", code);
                await app.Tap("button 登录");
                await app.Toast("success: 登录成功");
                Assert.Contains("13800001111 ID:", (await app.Screen()).Text);
                // After a successful login the account-login button is gone from the user page.
                Assert.DoesNotContain("button 帐号登录", (await app.Screen()).Text);
            }
            // A new harness on the same folder and server signs in with the saved phone account
            // instead of the device.
            await using (var again = await AppHarness.StartAsync(dataDir: dataDir, server: server))
            {
                await again.SignedIn();
                Assert.Equal("13800001111", User.Shared().PhoneNo());
            }
        }

        [Fact]
        public async Task J13_APhoneIsBoundChangedAndTheAccountDeleted()
        {
            // The device user is kept so the end of the test can confirm that deleting the account
            // moves to a different user.
            await using var app = await StartOnTheUserPage();
            string deviceUser = (string)User.Shared().userInfo["userId"];
            await app.Tap("帐号 next.png");
            Assert.Contains("未绑定手机号", (await app.Screen()).Text);
            await app.Type("手机号", "13900000001");
            await app.Tap("button 获取验证码");
            await app.Type("验证码", await SmsCode(app, "13900000001"));
            await app.Tap("button 绑定手机号");
            await app.Toast("success: 绑定成功");
            Assert.Contains("已绑定手机号：13900000001", (await app.Screen()).Text);

            // Changing the number first takes a code for the current number confirmed with 验证原手机号,
            // then a code for the new number.
            await app.Tap("button 获取验证码");
            await app.Type("验证码", await SmsCode(app, "13900000001"));
            await app.Tap("button 验证原手机号");
            await app.Type("手机号", "13900000002");
            await app.Tap("button 获取验证码");
            await app.Type("验证码", await SmsCode(app, "13900000002"));
            await app.Tap("button 更换手机号");
            await app.Toast("success: 更换成功");
            Assert.Contains("已绑定手机号：13900000002", (await app.Screen()).Text);

            // After deletion the app holds a different user with no phone number. CheckPhoneNo,
            // run on the app's loop, gives 0 for the removed number.
            await app.Tap("button 删除帐号");
            await app.Answer("是否删除", "删除");
            await app.Toast("success: 帐号已删除");
            Assert.NotEqual(deviceUser, (string)User.Shared().userInfo["userId"]);
            Assert.Equal("", User.Shared().PhoneNo());
            Assert.Equal(0, await app.Phone.Loop.Invoke(() => User.Shared().CheckPhoneNo("13900000002")));
        }

        [Fact]
        public async Task J14_FeedbackGoesOutWithItsScreenshotsAndAnEmptyMessageIsRefused()
        {
            await using var app = await StartOnTheUserPage();
            // A red PNG in the data folder is used as the screenshot, picked through the album
            // dialog that the Frame tap opens.
            string shot = WebSite.Png(Path.Combine(app.DataDir, "shot.png"), SkiaSharp.SKColors.Red);
            await app.Tap("问题/建议");
            await app.Tap("button 提 交");
            await app.Toast("warning: 请输入问题或建议!");
            // The empty message is refused before anything reaches the server.
            Assert.Empty(app.Server.Suggestions);

            await app.Type("editor", "the screen is broken");
            await app.Tap("(Frame)");
            await app.Answer("album", shot);
            await app.Tap("button 提 交");
            await app.Toast("success: 提交成功!");

            var suggestion = Assert.Single(app.Server.Suggestions);
            Assert.Equal("the screen is broken", (string)suggestion["msg"]);
            // The single uploaded image URL must download to exactly the bytes of the picked file.
            string url = (string)Assert.Single(suggestion["imgs"].AsArray());
            Assert.Equal(File.ReadAllBytes(shot), await new HttpClient().GetByteArrayAsync(url));
            // After a successful submit the app is back on the 我的 page.
            Assert.StartsWith("== 我的 ==", (await app.Screen()).Text);
        }

        [Fact]
        public async Task J15_TheStoreShowsThePlansWithTheConfigsOverridesAndEveryPaymentAnswersUnpaid()
        {
            await using var app = await StartOnTheUserPage();
            // The config's jgs list replaces the plan at idx 2 with a new price and id. The store
            // then shows it with a monthly note alongside the unchanged monthly plan, and offers
            // no restore button on Android.
            app.Server.Config["jgs"] = new System.Text.Json.Nodes.JsonArray(new System.Text.Json.Nodes.JsonObject { ["idx"] = 2, ["price"] = "VIP ¥66/年", ["id"] = "year2" });
            await app.Phone.Run(() => User.Shared().AppCfgAsync());
            await app.Tap("会员到期时间");
            var store = await app.Screen();
            Assert.Contains("VIP ¥12/月", store.Text);
            Assert.Contains("VIP ¥66/年 每月约¥7优惠近40%", store.Text);
            Assert.DoesNotContain("button 恢复购买", store.Text);

            // Both the default method and 支付宝 end with 支付失败. No receipt reaches the server and the
            // user stays non-VIP.
            await app.Tap("VIP ¥66/年");
            await app.Tap("button 继续");
            await app.Toast("error: 支付失败");
            await app.Tap("支付宝");
            await app.Tap("button 继续");
            // The second failure toast has the same text as the first, so the test waits until the
            // count reaches two.
            await app.Phone.WaitFor(() => app.Phone.Toasts.Count(t => t == "error: 支付失败") == 2);
            Assert.Empty(app.Server.PayChecks);
            Assert.False(User.Shared().IsVip());

            await app.Tap("button 隐私政策");
            Assert.EndsWith("ayszc", app.Phone.Ext.LastOpened);
            // Closing the store returns to the 我的 page it was opened from.
            await app.Tap("button 关闭");
            Assert.StartsWith("== 我的 ==", (await app.Screen()).Text);
        }

        [Fact]
        public async Task J15_OnIOSTheStoreOpensAtTheStartAndBuyingAndRestoringAnswerUnpaid()
        {
            // On iOS the store opens by itself after sign-in. Buying and restoring both fail, and
            // closing it lands on HomePage.
            await using var app = await AppHarness.StartAsync("iOS");
            await app.SignedIn();
            await app.Phone.WaitFor(() => Phone.CurrentPage is StorePage);
            await app.Tap("button 继续");
            await app.Toast("error: 支付失败");
            await app.Tap("button 恢复购买");
            await app.Toast("error: 恢复失败！");
            await app.Tap("button 关闭");
            Assert.IsType<HomePage>(await app.Phone.Run(() => Phone.CurrentPage));
        }

        [Fact]
        public async Task J16_ThePlatformsPaymentMessagesOpenTheStoreShowTipsAndCheckReceipts()
        {
            await using var app = await AppHarness.StartAsync();
            await app.SignedIn();
            var ext = app.Phone.Ext;

            // PayCallback takes a JSON message keyed by flag; appstorePayment opens the store.
            await app.Phone.Run(() => ext.PayCallback("{\"flag\":\"appstorePayment\"}"));
            await app.Phone.WaitFor(() => Phone.CurrentPage is StorePage);
            await app.Tap("button 关闭");

            // With IsShowPayMsg on, showTip, payFailed and restoreFailed messages appear as
            // toasts. restoreFailed without a msg shows 恢复失败！.
            User.Shared().IsShowPayMsg = true;
            await app.Phone.Run(() => ext.PayCallback("{\"flag\":\"showTip\",\"msg\":\"请稍候\"}"));
            await app.Toast("message: 请稍候");
            await app.Phone.Run(() => ext.PayCallback("{\"flag\":\"payFailed\",\"msg\":\"已取消\"}"));
            await app.Toast("error: 已取消");
            await app.Phone.Run(() => ext.PayCallback("{\"flag\":\"restoreFailed\"}"));
            await app.Toast("error: 恢复失败！");

            // payCheck sends the receipt to the server, with old as its receiptType. The server
            // answers unpaid, and the pending list locPayOrders is left empty.
            await app.Phone.Run(() => ext.PayCallback("{\"flag\":\"payCheck\",\"receipt\":\"r1\",\"old\":\"apple\"}"));
            await app.Toast("error: 订单未支付");
            var check = Assert.Single(app.Server.PayChecks);
            Assert.Equal("r1", (string)check["receipt"]);
            Assert.Equal("apple", (string)check["receiptType"]);
            Assert.Equal("[]", UserDefault.Shared().ObjectForKey("locPayOrders"));
        }

        [Fact]
        public async Task J16_AReceiptSavedButNotCheckedIsCheckedAfterTheNextSignIn()
        {
            // Two unchecked receipts are stored in a new data folder before the app starts. After
            // sign-in both are checked in their saved order.
            string dataDir = Path.Combine(Path.GetTempPath(), "fc-test-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("PHONE_DATA", dataDir);
            UserDefault.instance = null;
            UserDefault.Shared().SetObject("locPayOrders", "[{\"receipt\":\"r0\",\"receiptType\":\"apple\"},{\"receipt\":\"r1\",\"receiptType\":\"apple\"}]");
            UserDefault.Shared().Flush();

            await using var app = await AppHarness.StartAsync(dataDir: dataDir);
            await app.SignedIn();
            await app.Phone.WaitFor(() => app.Server.PayChecks.Count == 2);
            Assert.Equal(new[] { "r0", "r1" }, app.Server.PayChecks.Select(c => (string)c["receipt"]));
            // The list is emptied only after the checks, so this waits for it.
            await app.Phone.WaitFor(() => UserDefault.Shared().ObjectForKey("locPayOrders") == "[]");
        }

        [Fact]
        public async Task J17_ChangeInfoChangesOneProfileField()
        {
            await using var app = await StartOnTheUserPage();
            // ChangeInfo updates the local userInfo at once, and Settle lets the page redraw.
            // Signing in again still gives Ann, so the change reached the server.
            await app.Phone.Run(() => User.Shared().ChangeInfo("nickName", "Ann"));
            Assert.Equal("Ann", (string)User.Shared().userInfo["nickName"]);
            await app.Phone.Settle();
            Assert.Contains("Ann ID:", (await app.Screen()).Text);
            await app.Phone.Run(() => User.Shared().LoginAsync());
            Assert.Equal("Ann", (string)User.Shared().userInfo["nickName"]);
        }
    }
}
