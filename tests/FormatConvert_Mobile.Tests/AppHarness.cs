using FormatConvert.Phone;
using FormatConvert.StubServer;
using FormatConvert_Mobile;
using FormatConvert_Mobile.ViewModels;

namespace FormatConvert_Mobile.Tests
{
    /// <summary>
    /// App on the stand-in phone's platform part, against an in-process stand-in server, with a
    /// data folder of its own. The app's singletons are reset first, as at a fresh start.
    /// </summary>
    public sealed class AppHarness : IAsyncDisposable
    {
        public StubServer Server { get; private set; }
        public Phone Phone { get; private set; }
        public string DataDir { get; private set; }

        public static async Task<AppHarness> StartAsync(string platform = "Android", string clipboard = "", string dataDir = null, StubServer server = null)
        {
            var harness = new AppHarness();
            harness.DataDir = dataDir ?? Path.Combine(Path.GetTempPath(), "fc-test-" + Guid.NewGuid().ToString("N"));
            harness.Server = server ?? await StubServer.StartAsync();
            User.instance = null;
            UserDefault.instance = null;
            HomeViewModel.canShowStorePage = true;
            harness.Phone = await Phone.StartAsync(new PhoneSettings { Server = harness.Server.BaseUrl, DataDir = harness.DataDir, Platform = platform, Clipboard = clipboard });
            return harness;
        }

        /// <summary>Waits for the start's sign-in (J01).</summary>
        public Task SignedIn() => Phone.WaitFor(() => User.Shared().userInfo != null && Phone.CurrentPage != null);

        public Task<Screen> Screen() => Phone.Run(() => FormatConvert.Phone.Screen.Current());

        /// <summary>Taps the item whose label is or holds the text, then lets the phone settle.</summary>
        public async Task Tap(string text)
        {
            await Phone.Run(() => (FormatConvert.Phone.Screen.Current().Find(text) ?? throw new InvalidOperationException("no " + text + " on\n" + FormatConvert.Phone.Screen.Current().Text)).Tap());
            await Phone.Settle();
        }

        /// <summary>Answers the next request with the text, after checking what it asks.</summary>
        public async Task Answer(string asks, string text)
        {
            var request = await Phone.NextRequest();
            Assert.Contains(asks, request.ToString());
            await request.Answer(text);
            await Phone.Settle();
        }

        public async ValueTask DisposeAsync()
        {
            await Server.DisposeAsync();
        }
    }
}
