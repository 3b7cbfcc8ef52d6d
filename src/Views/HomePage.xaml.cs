/*
 * Lets the user pick a source file and send it to a server for format conversion. Sources are the
 * photo album, the device file picker, a file library page, a PC transfer page, or an image link.
 * Tap handlers split their parameter into input type, output type and an optional extra argument,
 * find a file path and pass all of it to ConvertFormats. ConvertFormats checks the file, then the
 * VIP or review gate, then creates and uploads the task on a background thread. CheckTaskResult
 * polls until the result can be downloaded into the save folder. The bSaveFree flag carries a
 * single free conversion from one ConvertFormats call to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using System.Linq;
using System.Timers;
using System.IO.Compression;
using Rg.Plugins.Popup.Services;
using System.Net;
using Xamarin.Forms.Xaml;
using FormatConvert_Mobile.ViewModels;
namespace FormatConvert_Mobile.Views
{
    public partial class HomePage : ContentPage
    {
        private bool bSaveFree = false;

        public HomePage()
        {
            InitializeComponent();
            DependencyService.Get<IStatusBarPlatformSpecific>().SetStatusBarColor(Xamarin.Forms.Color.FromHex("#FF191921"));
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            // Repeats the constructor's call so the colour is applied each time the page appears
            // again, not only when it is built.
            DependencyService.Get<IStatusBarPlatformSpecific>().SetStatusBarColor(Xamarin.Forms.Color.FromHex("#FF191921"));
        }

        async void OnPickPhoto(object sender, EventArgs args)
        {
            // A null appCfg is treated as not logged in: the user gets a network alert and nothing
            // is picked.
            if (User.Shared().appCfg == null)
            {
                await Shell.Current.DisplayAlert("提示", "未登录，请检查您的网络!", "确定");
                return;
            }
            try
            {
                // Any failure here, a cancelled pick included, is only written to the console and
                // no page is pushed.
                var files = await DependencyService.Get<IExtService>().ImagesFromAlbum(true);
                await Navigation.PushAsync(new ImageConvertPage(files));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"CapturePhotoAsync THREW: {ex.ToString()}");
            }
        }

        async void OnPickFiles(object sender, EventArgs args)
        {
            // Cancelling the sheet returns a value that matches no branch, so nothing happens. The
            // original sender and args are forwarded so each handler can read the tap parameter.
            string sDevice = await DisplayActionSheet("选择文件", "取消", null, "从本机文件选择", "电脑传送文件", "文件库选择");

            if (sDevice == "从本机文件选择")
            {
                OnFilesDevice(sender, args);
            }
            else if (sDevice == "电脑传送文件")
            {
                OnPCShare(sender, args);
            }
            else if (sDevice == "文件库选择")
            {
                OnMyFiles(sender, args);
            }
        }

        /// <summary>
        /// Does nothing for unknown source extensions or an empty or cancelled output type.
        /// Otherwise it applies the VIP gate, shows the loading overlay and starts the server task.
        /// The loading overlay is hidden only by this method's failure branches or by
        /// CheckTaskResult.
        /// </summary>
        public async void ConvertFormats(string inFile, string inType, string outType,string extArg)
        {
            // The extension is lowercased without its dot, e.g. "Report.PDF" gives "pdf" and a
            // name without an extension gives "".
            string srcType = Path.GetExtension(inFile).ToLower().Replace(".", "");
            if (!allTypes.Contains(srcType))
            {
                return;
            }
            // A dismissed format sheet (3D) gives no output type, so nothing is converted.
            if (string.IsNullOrEmpty(outType) || outType == "取消")
            {
                return;
            }

            // A "pdf" tap parameter demands a real PDF, so "a.docx" with inType "pdf" is refused
            // with an alert.
            if (inType == "pdf" && srcType != inType)
            {
                await DisplayAlert("提示", "请选择Pdf文件！", "确定");
                return;
            }

            if (!User.Shared().IsVip() && !bSaveFree)
            {
                // The review offer: accepting opens the rating call, sets the one-time pass and
                // persists "pj"="1" with Flush. Either answer returns without converting, so the
                // user must start the conversion again.
                if (User.Shared().NeedPj())
                {
                    bool ret1 = await Shell.Current.CurrentPage.DisplayAlert("提示", "五星好评，免费转换？", "好评", "取消");
                    if (ret1)
                    {
                        DependencyService.Get<IExtService>().ScoreApp("???");
                        bSaveFree = true;
                        UserDefault.Shared().SetObject("pj", "1");
                        UserDefault.Shared().Flush();
                    }
                    return;
                }
                else {
                    // Android dev users skip the upgrade prompt and fall through to the
                    // conversion. Every other non-VIP user without a pass stops here.
                    if (!(User.Shared().Plat() == "android" && User.Shared().IsDev()))
                    {
                        bool ret1 = await Shell.Current.CurrentPage.DisplayAlert("提示", "需要VIP才可以转换，是否升级VIP？", "升级", "取消");
                        if (ret1)
                        {
                            await Shell.Current.CurrentPage.Navigation.PushModalAsync(new Views.StorePage(), true);
                        }
                        return;
                    }
                }
            }
            bSaveFree = false;
            Utils.ShowLoading("处理中...", false);

            // Thread takes a void delegate, so this async lambda runs as async void. The thread
            // ends at the first await and the rest continues off the UI thread. That is why every
            // UI update below goes through BeginInvokeOnMainThread.
            Thread thread = new Thread(async () =>
            {
                JObject retJson = await User.Shared().CreateTask(inFile, outType, extArg);
                // Status 1 means the task was created. A statusCode of 0 needs an upload before
                // polling, 2 goes straight to polling, and any other code is a failure.
                if ((int)retJson["status"] == 1)
                {
                    string tid = retJson["pid"].ToString();
                    int statusCode = (int)retJson["statusCode"];
                    if (statusCode == 0)
                    {
                        // An upload result of 0 starts polling, -1 shows the "file too large"
                        // toast, and any other value shows the generic failure toast.
                        int nResult = await User.Shared().UploadTaskFile(tid, inFile);
                        if (nResult == 0)
                        {
                            CheckTaskResult(tid, inFile, outType);
                        }
                        else
                        {
                            if (nResult == -1)
                            {
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    await Utils.HideLoading(true);
                                    Plugin.Toast.CrossToastPopUp.Current.ShowToastError("文件过大!", Plugin.Toast.Abstractions.ToastLength.Short);
                                });
                                return;
                            }
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await Utils.HideLoading(true);
                                Plugin.Toast.CrossToastPopUp.Current.ShowToastError("转换失败!", Plugin.Toast.Abstractions.ToastLength.Short);
                            });
                        }
                    }
                    else if (statusCode == 2)
                    {
                        CheckTaskResult(tid, inFile, outType);
                    }
                    else
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await Utils.HideLoading(true);
                            Plugin.Toast.CrossToastPopUp.Current.ShowToastError("转换失败!", Plugin.Toast.Abstractions.ToastLength.Short);
                        });
                    }
                }
                else
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Utils.HideLoading(true);
                        Plugin.Toast.CrossToastPopUp.Current.ShowToastError("转换失败!", Plugin.Toast.Abstractions.ToastLength.Short);
                    });
                }
            });
            thread.Start();
        }

        /// <summary>
        /// Reads a tap parameter such as "pdf,png,multi", giving in "pdf", out "png" and extArg
        /// "multi". With only two parts extArg is "". A non-tap event or a type missing from types
        /// throws, and the catch below only logs it.
        /// </summary>
        async void OnFilesDevice(object sender, EventArgs args)
        {
            if (User.Shared().appCfg == null)
            {
                await Shell.Current.DisplayAlert("提示", "未登录，请检查您的网络!", "确定");
                return;
            }
            try
            {
                string[] tapArgs = ((args as TappedEventArgs).Parameter).ToString().Split(',');
                string inFileType = tapArgs[0];
                string outFileType = tapArgs[1];
                string extArg = tapArgs.Length >= 3 ? tapArgs[2] : "";


                // Each platform gets the same extension list for the type; only UWP gets
                // dot-prefixed entries, e.g. "pdf" becomes ".pdf".
                var customFileType = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
                    {
                        { DevicePlatform.iOS, types[inFileType] }, // or general UTType values
                        { DevicePlatform.Android, types[inFileType] }, // or general MIME types
                        { DevicePlatform.UWP, types[inFileType].Select(v=> "."+ v).ToArray() },
                        { DevicePlatform.Tizen, types[inFileType] },
                        { DevicePlatform.macOS, types[inFileType] }, // or general UTType values
                    });

                PickOptions options = new PickOptions();
                options.PickerTitle = "选择文件";
                options.FileTypes = customFileType;

                var result = await FilePicker.PickAsync(options);
                if (result != null)
                {
                    string filePath = result.FullPath;

                    // On UWP the picked file is copied into the temp folder under the same name,
                    // and the copy's path is used from here on.
                    if (Device.RuntimePlatform == Device.UWP)
                    {
                        using var stream = await result.OpenReadAsync();

                        filePath = PathManager.TempPathFile(Path.GetFileName(filePath));
                        using (FileStream fsTemp = File.Create(filePath))
                        {
                            stream.CopyTo(fsTemp);
                            fsTemp.Close();
                        }
                    }

                    // For "3d" the input type comes from the file's own extension and the output
                    // is chosen now from a fixed list. Dismissing the sheet converts nothing.
                    if (inFileType == "3d")
                    {
                        inFileType = Path.GetExtension(filePath).Replace(".", "").ToLower();
                        outFileType = await DisplayActionSheet("选择转换格式", "取消", "", new string[] { "3ds", "fbx", "dae", "amf", "rvm", "drc", "gltf", "obj", "ply", "u3d", "stl" });
                    }

                    ConvertFormats(filePath, inFileType, outFileType, extArg);
                }
                else
                {
                    // A null result, which a cancelled pick also gives, shows the wrong-format
                    // toast.
                    Plugin.Toast.CrossToastPopUp.Current.ShowToastError("请选择正确的文件格式！", Plugin.Toast.Abstractions.ToastLength.Short);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Polls every 4000 ms on System.Timers threads. Nulling the captured aTimer marks polling
        /// as finished, and the null checks make later or overlapping ticks return at once.
        /// retryCount starts at 0 and rises after each unfinished reply, so the 21st unfinished
        /// reply stops polling, about 84 seconds in when replies are quick.
        /// </summary>
        private void CheckTaskResult(string tid, string filePath, string outType)
        {
            System.Timers.Timer aTimer = new System.Timers.Timer();
            aTimer.Interval = 4000;
            int retryCount = 0;
            aTimer.Elapsed += async (e, args) =>
            {
                if (aTimer == null)
                {
                    return;
                }
                JObject retJson = await User.Shared().CheckTaskResult(tid, outType);
                // Status 0 means the result is ready. The timer is shut down before the download
                // so a later tick cannot start a second download.
                if ((int)retJson["status"] == 0)
                {
                    if (aTimer == null)
                    {
                        return;
                    }
                    aTimer.Stop();
                    aTimer.Close();
                    aTimer = null;

                    // The result takes the source's base name with the new extension, e.g.
                    // "/x/report.pdf" with "docx" becomes "report.docx" in the save folder.
                    string outFile = PathManager.SavePathFile(Path.GetFileNameWithoutExtension(filePath) + "." + outType);
                    await User.Shared().DownloadTaskFile(tid, outFile);

                    // A PDF converted to PNG with "multi" comes down as a zip archive under the
                    // .png name. It is extracted into a folder named "report" for "report.png",
                    // replacing any existing folder, and the archive is deleted.
                    if (filePath.ToLower().EndsWith(".pdf") && outType == "png" && retJson["extArg"].ToString() == "multi")
                    {
                        string folder = Path.ChangeExtension(outFile, null);
                        if (Directory.Exists(folder))
                        {
                            Directory.Delete(folder, true);
                        }
                        Directory.CreateDirectory(folder);

                        ZipFile.ExtractToDirectory(outFile, folder);
                        File.Delete(outFile);
                    }
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Utils.HideLoading(true);
                        Plugin.Toast.CrossToastPopUp.Current.ShowToastSuccess("转换成功!", Plugin.Toast.Abstractions.ToastLength.Short);
                    });
                }
                else
                {
                    if(retryCount == 20)
                    {
                        aTimer.Stop();
                        aTimer.Close();
                        aTimer = null;
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await Utils.HideLoading(true);
                            Plugin.Toast.CrossToastPopUp.Current.ShowToastError("转换失败!", Plugin.Toast.Abstractions.ToastLength.Short);
                        });
                    }
                    retryCount++;
                }
            };
            aTimer.Start();
        }


        /// <summary>
        /// Pushes the library page without awaiting it and subscribes afterwards. Only the first
        /// selected item is converted. The handler captures inFileType and outFileType and
        /// reassigns them for "3d".
        /// </summary>
        private void OnMyFiles(object sender, EventArgs args)
        {
            if (User.Shared().appCfg == null)
            {
                Shell.Current.DisplayAlert("提示", "未登录，请检查您的网络!", "确定");
                return;
            }
            FilesPage filesPage = new FilesPage(false, true);
            Navigation.PushAsync(filesPage);
            // Same tap-parameter format as OnFilesDevice, but a malformed parameter is not caught
            // here.
            string[] tapArgs = ((args as TappedEventArgs).Parameter).ToString().Split(',');
            string inFileType = tapArgs[0];
            string outFileType = tapArgs[1];
            string extArg = tapArgs.Length >= 3 ? tapArgs[2] : "";

            filesPage.SelectedEvent += async (fileItems) =>
            {
                if (fileItems.Count() <= 0)
                {
                    Plugin.Toast.CrossToastPopUp.Current.ShowToastWarning("未选择文件!", Plugin.Toast.Abstractions.ToastLength.Short);
                    return;
                }
                string sPath = fileItems.First().Path;

                if (inFileType == "3d")
                {
                    inFileType = Path.GetExtension(sPath).Replace(".", "").ToLower();
                    outFileType = await DisplayActionSheet("选择转换格式", "取消", "", new string[] { "3ds", "fbx", "dae", "amf", "rvm", "drc", "gltf", "obj", "ply", "u3d", "stl" });
                }
                ConvertFormats(fileItems.First().Path, inFileType, outFileType, extArg);
            };
        }

        /// <summary>
        /// Downloads synchronously and decodes the bytes with Encoding.Default, returning "" on a
        /// WebException. Other exceptions reach the caller.
        /// </summary>
        private string GetHtmlFromUrl(string webUrl)
        {
            try
            {
                var webClient = new WebClient { Credentials = CredentialCache.DefaultCredentials };
                var buffer = webClient.DownloadData(webUrl);
                var html = System.Text.Encoding.Default.GetString(buffer);
                Console.WriteLine(html);
                return html;
            }
            catch (WebException ex)
            {
                Console.WriteLine(ex.Message.ToString());
                return "";
            }
        }

        private async void OnWebImage(object sender, EventArgs args)
        {
            if (User.Shared().appCfg == null)
            {
                await Shell.Current.DisplayAlert("提示", "未登录，请检查您的网络!", "确定");
                return;
            }

            try
            {

                string sUrl = await DependencyService.Get<IExtService>().GetPasteboard();
                if (sUrl == null || (!sUrl.ToLower().StartsWith("http://") && !sUrl.ToLower().StartsWith("https://")))
                {
                    sUrl = "";
                }

                sUrl = await Shell.Current.CurrentPage.DisplayPromptAsync("输入图片网络链接", null, "确定", "取消", null, -1, null, sUrl);

                if (sUrl == null || sUrl == "")
                {
                    return;
                }

                var client = new WebClient();
                client.Credentials = CredentialCache.DefaultNetworkCredentials;

                // The temp name is the MD5 of the URL with dashes removed, so the same URL always
                // maps to the same temp file.
                string md5Name = ThumbManager.md5(sUrl);
                md5Name = md5Name.Replace("-", "");

                string filePath = PathManager.TempPathFile(md5Name);

                await client.DownloadFileTaskAsync(sUrl, filePath);
                // The extension comes from the response type, e.g. "image/png" gives "png".
                // "text/html" keeps its slash and is refused. A missing header returns null here,
                // and the catch below shows the download-error toast.
                string extName = client.ResponseHeaders["content-type"].Replace("image/", "");
                if (extName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || extName.IndexOfAny(new[] { '/', '\\' }) >= 0)
                {
                    File.Delete(filePath);
                    throw new InvalidDataException("Unexpected content type: " + extName);
                }
                // Removes any earlier file with the target name first, because File.Move throws
                // when the destination exists.
                File.Delete(filePath + "." + extName);
                File.Move(filePath, filePath + "." + extName);

                string tempFile = filePath + "." + extName;

                // Wraps the download as a single image entry so it reaches ImageConvertPage by the
                // same route as album picks.
                MediaFile file = new MediaFile()
                {
                    FileName = Path.GetFileName(tempFile),
                    Path = tempFile,
                    PreviewPath = tempFile,
                    Thumb = tempFile,
                    Type = MediaFileType.Image
                };
                var files = new List<MediaFile>();
                files.Add(file);
                await Navigation.PushAsync(new ImageConvertPage(files));
            }
            catch (Exception e)
            {
                Plugin.Toast.CrossToastPopUp.Current.ShowToastError("下载出错！", Plugin.Toast.Abstractions.ToastLength.Short);
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Works like OnMyFiles but selects files from the PC transfer page. The handler runs each
        /// time that page raises SelectedEvent, and only the first item is used.
        /// </summary>
        private void OnPCShare(object sender, EventArgs args)
        {
            if (User.Shared().appCfg == null)
            {
                Shell.Current.DisplayAlert("提示", "未登录，请检查您的网络!", "确定");
                return;
            }
            string[] tapArgs = ((args as TappedEventArgs).Parameter).ToString().Split(',');
            string inFileType = tapArgs[0];
            string outFileType = tapArgs[1];
            string extArg = tapArgs.Length >= 3 ? tapArgs[2] : "";

            PCSharePage uploadPage = new PCSharePage();
            Navigation.PushAsync(uploadPage);
            uploadPage.SelectedEvent += async(fileItems) =>
             {
                 if (fileItems.Count() <= 0)
                 {
                     Plugin.Toast.CrossToastPopUp.Current.ShowToastWarning("未选择文件!", Plugin.Toast.Abstractions.ToastLength.Short);
                     return;
                 }
                 string sPath = fileItems.First().Path;
                 if (inFileType == "3d")
                 {
                     inFileType = Path.GetExtension(sPath).Replace(".", "").ToLower();
                     outFileType = await DisplayActionSheet("选择转换格式", "取消", "", new string[] { "3ds", "fbx", "dae", "amf", "rvm", "drc", "gltf", "obj", "ply", "u3d", "stl" });
                 }
                 ConvertFormats(sPath, inFileType, outFileType, extArg);
             };
        }
    }
}
