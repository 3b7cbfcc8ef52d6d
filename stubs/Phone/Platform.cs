// The Xamarin.Forms platform part of the stand-in phone: what a platform renderer gives
// Xamarin.Forms (Device.PlatformServices, Device.Info, a ticker, system resources), without
// drawing anything. Timers and main-thread calls run on the phone's MainLoop.
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace FormatConvert.Phone
{
    public class PlatformServices : IPlatformServices
    {
        readonly MainLoop loop;
        readonly HttpClient http = new HttpClient();

        public PlatformServices(MainLoop loop, string runtimePlatform)
        {
            this.loop = loop;
            RuntimePlatform = runtimePlatform;
        }

        public string RuntimePlatform { get; }

        public bool IsInvokeRequired => !loop.IsMainThread;

        /// <summary>
        /// Always dark here, whatever the host is set to, where a device platform reports the
        /// system theme.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Dark;

        public void BeginInvokeOnMainThread(Action action) => loop.Post(_ => action(), null);

        public Ticker CreateTicker() => new PhoneTicker(loop);

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small:
                case NamedSize.Caption: return 12;
                case NamedSize.Medium: return 16;
                case NamedSize.Large: return 20;
                case NamedSize.Subtitle: return 18;
                case NamedSize.Title: return 22;
                case NamedSize.Header: return 24;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) =>
            await http.GetStreamAsync(uri, cancellationToken);

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("the stand-in phone has no isolated storage");

        /// <summary>
        /// Only prints the address, where a device platform opens it with the system's handler.
        /// </summary>
        public void OpenUriAction(Uri uri) => Console.WriteLine("[open] " + uri);

        /// <summary>The callback runs on the main thread after each interval until it returns false.</summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            bool soon = interval <= TimeSpan.FromSeconds(2);
            if (soon)
                loop.TimerDueSoon(true);
            timer = new Timer(_ => loop.Post(__ =>
            {
                if (soon)
                {
                    soon = false;
                    loop.TimerDueSoon(false);
                }
                if (!callback())
                    timer.Dispose();
                else
                    timer.Change(interval, Timeout.InfiniteTimeSpan);
            }, null), null, interval, Timeout.InfiniteTimeSpan);
        }

        public void QuitApplication() => Environment.Exit(0);

        /// <summary>
        /// Every view measures 100 by 40 here, whatever its content or constraints, where a
        /// renderer measures the native view.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(100, 40));
    }

    class PhoneTicker : Ticker
    {
        readonly MainLoop loop;
        Timer timer;

        public PhoneTicker(MainLoop loop) => this.loop = loop;

        protected override void EnableTimer() =>
            timer = new Timer(_ => loop.Post(__ => SendSignals(), null), null, 16, 16);

        protected override void DisableTimer()
        {
            timer?.Dispose();
            timer = null;
        }
    }

    class PhoneDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 2340);
        public override Size ScaledScreenSize => new Size(360, 780);
        public override double ScalingFactor => 3;
    }

    class SystemResources : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }
}
