// Stand-in for the Xamarin.Essentials package: the served 1.8.1 throws
// NotImplementedInReferenceAssemblyException for every member the app uses, as its working parts
// exist only for phones. This gives those members, and only those, working on this machine:
// - FileSystem: real folders below the phone's data folder, named by the PHONE_DATA environment
//   variable (default: formatconvert-phone in the temp folder);
// - DeviceInfo: this machine, as a phone of the platform Xamarin.Forms runs as;
// - FilePicker: the device's picker asks the user, through the platform's prompt dialog, to name
//   the file (or files, separated by ';'); an empty answer, a name that is no file or a file of
//   another type than the options' types for this platform (extensions) cancels;
// - Share: the device's share sheet reports what is shared, through the platform's dialog;
// - MainThread: hands on to Xamarin.Forms' Device.BeginInvokeOnMainThread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Xamarin.Essentials
{
    public static class FileSystem
    {
        static string Folder(string name)
        {
            string root = Environment.GetEnvironmentVariable("PHONE_DATA");
            if (string.IsNullOrEmpty(root))
                root = Path.Combine(Path.GetTempPath(), "formatconvert-phone");
            return Directory.CreateDirectory(Path.Combine(Path.GetFullPath(root), name)).FullName;
        }

        public static string AppDataDirectory => Folder("files");

        public static string CacheDirectory => Folder("cache");
    }

    public enum DeviceType
    {
        Unknown,
        Physical,
        Virtual,
    }

    public readonly struct DeviceIdiom
    {
        readonly string name;

        DeviceIdiom(string name) => this.name = name;

        public static DeviceIdiom Phone { get; } = new DeviceIdiom("Phone");

        public override string ToString() => name;
    }

    public readonly struct DevicePlatform : IEquatable<DevicePlatform>
    {
        readonly string name;

        DevicePlatform(string name) => this.name = name;

        public static DevicePlatform Android { get; } = new DevicePlatform("Android");
        public static DevicePlatform iOS { get; } = new DevicePlatform("iOS");
        public static DevicePlatform UWP { get; } = new DevicePlatform("UWP");
        public static DevicePlatform Tizen { get; } = new DevicePlatform("Tizen");
        public static DevicePlatform macOS { get; } = new DevicePlatform("macOS");

        public static DevicePlatform Create(string devicePlatform) => new DevicePlatform(devicePlatform);

        public bool Equals(DevicePlatform other) => name == other.name;
        public override bool Equals(object obj) => obj is DevicePlatform other && Equals(other);
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
        public override string ToString() => name;
    }

    public static class DeviceInfo
    {
        public static string Model => RuntimeInformation.OSDescription;
        public static string Manufacturer => File.Exists("/sys/class/dmi/id/sys_vendor") ? File.ReadAllText("/sys/class/dmi/id/sys_vendor").Trim() : "unknown";
        public static string Name => Environment.MachineName;
        public static string VersionString => Environment.OSVersion.Version.ToString();
        public static DevicePlatform Platform => DevicePlatform.Create(Device.RuntimePlatform);
        public static DeviceIdiom Idiom => DeviceIdiom.Phone;
        public static DeviceType DeviceType => DeviceType.Virtual;
    }

    public class FileBase
    {
        public FileBase(string fullPath)
        {
            FullPath = fullPath;
            FileName = Path.GetFileName(fullPath);
        }

        public string FullPath { get; }
        public string FileName { get; }

        public Task<Stream> OpenReadAsync() => Task.FromResult<Stream>(File.OpenRead(FullPath));
    }

    public class FileResult : FileBase
    {
        public FileResult(string fullPath) : base(fullPath)
        {
        }
    }

    public class ShareFile : FileBase
    {
        public ShareFile(string fullPath) : base(fullPath)
        {
        }
    }

    public class ShareFileRequest
    {
        public string Title { get; set; }
        public ShareFile File { get; set; }
    }

    public static class Share
    {
        public static Task RequestAsync(ShareFileRequest request) =>
            Application.Current.MainPage.DisplayAlert("[share sheet]", request.Title + ": " + request.File?.FullPath, "OK");
    }

    public class FilePickerFileType
    {
        readonly IDictionary<DevicePlatform, IEnumerable<string>> fileTypes;

        public FilePickerFileType(IDictionary<DevicePlatform, IEnumerable<string>> fileTypes)
        {
            this.fileTypes = fileTypes;
        }

        /// <summary>The extensions, without a dot, offered on this platform; null offers every file.</summary>
        internal string[] Extensions =>
            fileTypes.TryGetValue(DeviceInfo.Platform, out var types) ? types.Select(t => t.TrimStart('.').ToLowerInvariant()).ToArray() : null;
    }

    public class PickOptions
    {
        public string PickerTitle { get; set; }
        public FilePickerFileType FileTypes { get; set; }
    }

    public static class FilePicker
    {
        public static async Task<FileResult> PickAsync(PickOptions options = null) =>
            (await Pick(options, "name the file")).FirstOrDefault();

        public static async Task<IEnumerable<FileResult>> PickMultipleAsync(PickOptions options = null) =>
            await Pick(options, "name the files, separated by ';'");

        static async Task<List<FileResult>> Pick(PickOptions options, string question)
        {
            string[] extensions = options?.FileTypes?.Extensions;
            if (extensions != null)
                question += " (" + string.Join(", ", extensions) + ")";
            string answer = await Application.Current.MainPage.DisplayPromptAsync(options?.PickerTitle ?? "选择文件", "[file picker] " + question, "OK", "Cancel");
            return (answer ?? "").Split(';').Select(p => p.Trim())
                .Where(p => File.Exists(p) && (extensions == null || extensions.Contains(Path.GetExtension(p).TrimStart('.').ToLowerInvariant())))
                .Select(p => new FileResult(Path.GetFullPath(p))).ToList();
        }
    }

    public static class MainThread
    {
        public static void BeginInvokeOnMainThread(Action action) => Device.BeginInvokeOnMainThread(action);
    }
}
