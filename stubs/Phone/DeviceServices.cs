// The stand-in phone's device services, registered in DependencyService as a platform project
// would: IExtService (album, previews, the app's html folder, device id, clipboard, image
// resizing, app store and payment SDKs), the status bar and toasts.
// The app store and the payment SDKs are not rebuilt: every payment answers unpaid, and no
// setting or argument changes that.
using FormatConvert_Mobile;
using Plugin.Toast.Abstractions;
using SkiaSharp;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace FormatConvert.Phone
{
    public class PhoneExtService : IExtService
    {
        readonly Phone phone;

        public PhoneExtService(Phone phone) => this.phone = phone;

        /// <summary>The last preview opened: the files and the start index.</summary>
        public (string[] Images, int StartIndex) LastPreview { get; private set; }

        /// <summary>What the last OpenAppStore, ScoreApp or OpenUrl opened.</summary>
        public string LastOpened { get; private set; }

        /// <summary>The album: the user names image files; what is no image file is left out.</summary>
        async Task<List<MediaFile>> PickImages(bool many)
        {
            string answer = await phone.Ask("album", "相册", many ? "name image files, separated by ';'" : "name an image file");
            return (answer ?? "").Split(';').Select(p => p.Trim())
                .Where(p => File.Exists(p) && ThumbManager.isImage(p))
                .Select(p => Path.GetFullPath(p))
                .Select(p => new MediaFile { FileName = Path.GetFileName(p), Path = p, PreviewPath = p, Thumb = p, Type = MediaFileType.Image })
                .Take(many ? int.MaxValue : 1)
                .ToList();
        }

        public override async Task<MediaFile> ImageFromAlbum(bool bOrg) => (await PickImages(false)).FirstOrDefault() ?? new MediaFile();

        public override async Task<IList<MediaFile>> ImagesFromAlbum(bool bOrg) => await PickImages(true);

        public override void PreviewImages(string[] images, int startIndex)
        {
            LastPreview = (images, startIndex);
            Console.WriteLine($"[preview] from {startIndex}: {string.Join(", ", images)}");
        }

        /// <summary>The app's html/ folder ships beside the app's assembly.</summary>
        public override string HtmlPath() => Path.GetDirectoryName(typeof(FileServer).Assembly.Location);

        /// <summary>One id for this phone, kept in its data folder.</summary>
        public override async Task<string> GetDeviceUuid()
        {
            string file = Path.Combine(FileSystem.AppDataDirectory, ".device-id");
            if (!File.Exists(file))
                File.WriteAllText(file, Guid.NewGuid().ToString());
            return File.ReadAllText(file).Trim();
        }

        public override async Task<string> GetPasteboard() => phone.Settings.Clipboard;

        /// <summary>Scales the image into outPath as a PNG; with bAspect it keeps the aspect inside width x height.</summary>
        public override void ResizeImage(string inPath, string outPath, int width, int height, bool bAspect)
        {
            using var source = SKBitmap.Decode(inPath) ?? throw new InvalidDataException("not an image: " + inPath);
            if (bAspect)
            {
                double scale = Math.Min((double)width / source.Width, (double)height / source.Height);
                width = Math.Max(1, (int)Math.Round(source.Width * scale));
                height = Math.Max(1, (int)Math.Round(source.Height * scale));
            }
            using var scaled = source.Resize(new SKImageInfo(width, height), new SKSamplingOptions(SKFilterMode.Linear));
            using var image = SKImage.FromBitmap(scaled);
            using var data = image.Encode(SKEncodedImageFormat.Png, 90);
            using var output = File.Create(outPath);
            data.SaveTo(output);
        }

        void Open(string what)
        {
            LastOpened = what;
            Console.WriteLine("[open] " + what);
        }

        public override void OpenAppStore(string appId) => Open("app store: " + appId);

        public override void ScoreApp(string appId) => Open("rating in the app store: " + appId);

        public override void OpenUrl(string url) => Open(url);

        void Report(string json) => Device.BeginInvokeOnMainThread(() => PayCallback?.Invoke(json));

        public override void Pay(string proId)
        {
            Console.WriteLine("[app store] purchase of " + proId + ": not paid");
            Report("{\"flag\":\"payFailed\",\"msg\":\"支付失败\"}");
        }

        public override void RestorePayments()
        {
            Console.WriteLine("[app store] restore: nothing to restore");
            Report("{\"flag\":\"restoreFailed\"}");
        }

        public override void PayByWx(string prepayId, string nonceStr, string timeStamp, string paySign, Action<string> callback)
        {
            Console.WriteLine("[WeChat Pay] order " + prepayId + ": not paid");
            Device.BeginInvokeOnMainThread(() => callback("-1"));
        }

        public override void PayByAli(string tradeNo, Action<string> callback)
        {
            Console.WriteLine("[Alipay] order " + tradeNo + ": not paid");
            Device.BeginInvokeOnMainThread(() => callback("4000"));
        }
    }

    public class StatusBar : IStatusBarPlatformSpecific
    {
        public Color Color { get; private set; }
        public bool IsShown { get; private set; } = true;

        public void SetStatusBarColor(Color color) => Color = color;
        public void HideStatusBar() => IsShown = false;
        public void ShowStatusBar() => IsShown = true;
    }

    class Toast : IToastPopUp
    {
        readonly Phone phone;

        public Toast(Phone phone) => this.phone = phone;

        void Show(string kind, string message)
        {
            phone.Toasts.Enqueue(kind + ": " + message);
            Console.WriteLine($"[toast {kind}] {message}");
        }

        public void ShowCustomToast(string message, string bgColor, string txtColor, ToastLength toastLength = ToastLength.Short) => Show("custom", message);
        public void ShowToastMessage(string message, ToastLength toastLength = ToastLength.Short) => Show("message", message);
        public void ShowToastError(string message, ToastLength toastLength = ToastLength.Short) => Show("error", message);
        public void ShowToastWarning(string message, ToastLength toastLength = ToastLength.Short) => Show("warning", message);
        public void ShowToastSuccess(string message, ToastLength toastLength = ToastLength.Short) => Show("success", message);
    }
}
