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
        bool ownsServer;

        public static async Task<AppHarness> StartAsync(string platform = "Android", string clipboard = "", string dataDir = null, StubServer server = null)
        {
            var harness = new AppHarness();
            harness.DataDir = dataDir ?? Path.Combine(Path.GetTempPath(), "fc-test-" + Guid.NewGuid().ToString("N"));
            harness.ownsServer = server == null;
            harness.Server = server ?? await StubServer.StartAsync();
            User.instance = null;
            UserDefault.instance = null;
            HomeViewModel.canShowStorePage = true;
            FileServer.StopServer();
            FileServer.FileItemAddedDelegate = null;
            FileServer.FileItemRemovedDelegate = null;
            FileServer.FileItemMovedDelegate = null;
            harness.Phone = await Phone.StartAsync(new PhoneSettings { Server = harness.Server.BaseUrl, DataDir = harness.DataDir, Platform = platform, Clipboard = clipboard });
            return harness;
        }

        /// <summary>Waits for the start's sign-in (J01).</summary>
        public Task SignedIn() => Phone.WaitFor(() => User.Shared().userInfo != null && Phone.CurrentPage != null);

        public Task<Screen> Screen() => Phone.Run(() => FormatConvert.Phone.Screen.Current());

        /// <summary>
        /// Taps the item whose label is or holds the text (with an offset, the item that many
        /// places after it, such as a row's own button), then lets the phone settle.
        /// </summary>
        public async Task Tap(string text, int offset = 0)
        {
            await Phone.Run(() =>
            {
                var screen = FormatConvert.Phone.Screen.Current();
                var item = screen.Find(text) ?? throw new InvalidOperationException("no " + text + " on\n" + screen.Text);
                screen.Items[item.Number - 1 + offset].Tap();
            });
            await Phone.Settle();
        }

        /// <summary>Types the text into the entry, editor or search bar whose label holds the label.</summary>
        public async Task Type(string label, string text)
        {
            await Phone.Run(() => FormatConvert.Phone.Screen.Current().Find(label).Type(text));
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

        /// <summary>The test's own call: the server makes this device's user VIP, and the app reloads its VIP info.</summary>
        public async Task MakeVip()
        {
            Server.MakeVip(await Phone.Ext.GetDeviceUuid());
            await Phone.Run(() => User.Shared().VipInfoAsync());
        }

        /// <summary>A file of the test's own, outside the app's folders.</summary>
        public string MakeFile(string name, string content)
        {
            string dir = Directory.CreateDirectory(Path.Combine(DataDir, "outside")).FullName;
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, content);
            return path;
        }

        public Task Toast(string text, double seconds = 15) => Phone.WaitFor(() => Phone.Toasts.Contains(text), seconds);

        public async ValueTask DisposeAsync()
        {
            await Phone.Run(() => FileServer.StopServer());
            // the app must not have thrown on its main thread: on a phone, that ends the app
            Assert.Empty(Phone.Loop.Unhandled);
            if (ownsServer)
                await Server.DisposeAsync();
        }
    }
}
