/*
 * Drives a screen that collects images into an ordered list and sends them off to be turned into a
 * PDF. Images enter MediaFiles from the album, the file library, the device picker, a single web
 * link or every img tag of a web page, and each is inserted before the current last entry. An
 * entry whose Path is "[*]" opens the add menu instead of a preview, and dragging and converting
 * skip it. ConvertCommand checks VIP status or offers a rating prompt before anything runs.
 * RealConvert then zips the images on a background thread and creates and uploads a server task,
 * and CheckTaskResult polls that task every four seconds until the PDF is downloaded or polling
 * gives up.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Xamarin.Forms;
using Xamarin.Essentials;
using System.Net;
using FormatConvert_Mobile.Views;
using System.Threading;
using Plugin.Toast;
using Plugin.Toast.Abstractions;
using Newtonsoft.Json.Linq;
using INavigation = Xamarin.Forms.INavigation;
using Page = Xamarin.Forms.Page;
using System.Text.RegularExpressions;
using System.Text;
using System.Runtime.ExceptionServices;

namespace FormatConvert_Mobile.ViewModels
{
    public class ImageConvertViewModel : BaseViewModel
    {
        public Command<MediaFile> ItemClickedCommand { get; }
        public Command<MediaFile> ItemDeleteCommand { get; }

        /// <summary>
        /// Backing field of MediaFiles; the commands and add methods read and change this same
        /// collection directly.
        /// </summary>
        ObservableCollection<MediaFile> mediaFiles;

        public ObservableCollection<MediaFile> MediaFiles 
        {
            get => mediaFiles;
            set => SetProperty(ref mediaFiles, value);
        }

        ObservableCollection<ImageTypeItem> imageTypeItems;
        public ObservableCollection<ImageTypeItem> ImageTypeItems
        {
            get => imageTypeItems;
            set => SetProperty(ref imageTypeItems, value);
        }

        bool isGifExported = false;

        public Command<Frame> TypeClickedCommand { get; set; }

        /// <summary>
        /// Frame styling read by the page: iOS gets a width of 1 and a radius of 8, and every other
        /// platform gets 6 and 20.
        /// </summary>
        public double BorderWidth
        {
            get => Device.RuntimePlatform == "iOS" ? 1 : 6;
        }

        public double BorderRadius
        {
            get => Device.RuntimePlatform == "iOS" ? 8 : 20;
        }

        public bool IsGifExported
        {
            set => SetProperty(ref isGifExported, value);
            get => isGifExported;
        }

        Frame lastClicked = null;
        public Command ConvertCommand { get; set; }

        /// <summary>
        /// Set once the user agrees to rate the app. It lets the next conversion skip the VIP
        /// check, and OnAppearing uses it to start that conversion on its own; RealConvert clears
        /// it again.
        /// </summary>
        bool bSaveFree = false;

        /// <summary>
        /// Holds the item picked up by a drag until a drop uses it; the two handlers below share
        /// it.
        /// </summary>
        MediaFile draggedMediaFile;

        /// <summary>
        /// Each read builds a new Command, but all of them write the same draggedMediaFile field.
        /// </summary>
        public ICommand DragStartingCommand
        {
            get => new Command<MediaFile>(RegisterDragData);
        }

        public ICommand DropCommand 
        {
            get => new Command<MediaFile>(ProcessDrop);
        }
        void RegisterDragData(MediaFile mf)
        {
            // The "[*]" entry can't be dragged, so no drag data is recorded for it.
            if (mf.Path == "[*]")
                return;
            draggedMediaFile = mf;
        }

        void ProcessDrop(MediaFile mf)
        {
            // Nothing moves without a recorded drag, when the drop lands on the dragged item
            // itself, or when it lands on the "[*]" entry.
            if (draggedMediaFile == null
                || draggedMediaFile.Path == mf.Path
                || mf.Path == "[*]")
                return;

            // Both indexes come from the current collection; e.g. with [A, B, C], dropping A on C
            // moves index 0 to 2, giving [B, C, A].
            MediaFiles.Move(
                mediaFiles.IndexOf(draggedMediaFile),
                mediaFiles.IndexOf(mf));

            // Cleared so a later drop without a new drag does nothing.
            draggedMediaFile = null;
        }

        public ImageConvertViewModel()
        {
            // Tapping the "[*]" entry opens a menu of image sources; tapping any other entry opens
            // a preview of all images.
            ItemClickedCommand = new Command<MediaFile>(async (MediaFile mf)=> {
                var extService = DependencyService.Get<IExtService>();
                if(mf.Path == "[*]")
                {
                    // Each label of the sheet has its branch below.
                    string ret = await Shell.Current.CurrentPage.DisplayActionSheet(null, "取消", null,
                        "相册", "文件库", "本机文件", "网络图片", "网页提取");
                    if (ret == "相册")
                    {
                        AddFromAlbum();
                    }
                    else if(ret == "文件库")
                    {
                        AddFromMyFiles();
                    }
                    else if(ret == "本机文件")
                    {
                        AddFromDevice();
                    }
                    else if(ret == "网络图片")
                    {
                        AddFromWebImage();
                    }
                    else if(ret == "网页提取")
                    {
                        AddFromWebPage();
                    }
                }
                else
                {
                    // The preview list leaves out "[*]" entries, but the start index below comes
                    // from the full collection. The two only line up when no "[*]" entry comes
                    // before the clicked item.
                    var imageArray = new List<string>();
                    foreach(MediaFile m in mediaFiles)
                    {
                        if(m.Path != "[*]")
                            imageArray.Add(ThumbManager.PreviewForImage(m.Path, true));
                    }
                    extService.PreviewImages(imageArray.ToArray(), mediaFiles.IndexOf(mf));
                }
            });

            ItemDeleteCommand = new Command<MediaFile>(async (MediaFile mf) => {
                mediaFiles.Remove(mf);
            });

            // VIP users, a pending free conversion, or an Android dev build go on to RealConvert;
            // everyone else gets a prompt, and the command returns without converting.
            ConvertCommand = new(async () => {
                // 检查是否为VIP
                if(!User.Shared().IsVip() && !bSaveFree)
                {
                    // When a rating is wanted, accepting it only marks the next conversion as free
                    // and stores the "pj" flag. The conversion itself starts later from
                    // OnAppearing, when the page shows again.
                    if(User.Shared().NeedPj())
                    {
                        var b = await Shell.Current.CurrentPage.DisplayAlert("提示", "五星好评，免费转换？", "好评", "取消");
                        if(b) {
                            var extr = DependencyService.Get<IExtService>();
                            extr.ScoreApp("???");
                            bSaveFree = true;
                            UserDefault.Shared().SetObject("pj", "1");
                            UserDefault.Shared().Flush();
                        }
                        // Returns whether or not the user accepted, so this tap never starts a
                        // conversion.
                        return;
                    }
                    else if (User.Shared().Plat() == "android" && User.Shared().IsDev())
                    {
                        // Android平台的Dev版本，可以免费使用
                    }
                    else
                    {
                        var b = await Shell.Current.CurrentPage.DisplayAlert("提示", "需要VIP才可以转换，是否升级VIP？", "升级", "取消");
                        if(b)
                        {
                            await Shell.Current.CurrentPage.Navigation.PushModalAsync(new StorePage());
                        }
                        return;
                    }
                }
                RealConvert();
            });
        }

        /// <summary>
        /// Called by the page when it appears; it resumes a conversion that was earned by rating
        /// the app.
        /// </summary>
        public void OnAppearing()
        {
            if(bSaveFree)
            {
                RealConvert();
            }
        }

        [HandleProcessCorruptedStateExceptions]
        public void RealConvert()
        {
            ImageConvertPage p = ((ImageConvertPage)Shell.Current.CurrentPage);
            // Without app config the conversion stops here, before bSaveFree is cleared, so a free
            // conversion is kept for the next OnAppearing.
            if(User.Shared().appCfg == null)
            {
                Shell.Current.DisplayAlert("提示", "未登录，请检查您的网络!", "确定");
                return;
            }

            // Cleared before the work starts, so showing the page again doesn't start a second
            // conversion.
            bSaveFree = false;

            // 开始处理
            Utils.ShowLoading("处理中...");
            
            // 创建PDF请求
            // 在新线程处理
            new Thread(async () =>
            {
                // A snapshot of the list, so edits to MediaFiles during the upload don't change
                // this run.
                MediaFile[] mfArray = mediaFiles.ToArray();
                // 整理文件
                string pathDir = PathManager.TempPathFile("ziptemp");
                // The working folder is recreated empty each time, so files from an earlier run
                // never end up in the zip.
                if (Directory.Exists(pathDir)) 
                {
                    Directory.Delete(pathDir, true);
                }

                Directory.CreateDirectory(pathDir);
                // 压缩文件
                string tempZip = pathDir + ".zip";
                List<string> fileList = new();
                foreach(var mf in mfArray)
                {
                    try
                    {
                        if (mf.Path != "[*]" && ThumbManager.isImage(mf.Path))
                        {
                            // Files are renamed by their list position padded to three digits,
                            // which keeps the user's order in the zip. For example, a .jpg at
                            // index 5 becomes 005.jpg. Gaps left by skipped entries stay in the
                            // names.
                            string desPath = Path.Combine(pathDir, Array.IndexOf(mfArray, mf).ToString("D3") + Path.GetExtension(mf.Path));
                            File.Copy(mf.Path, desPath);
                            fileList.Add(Path.GetFileName(desPath));
                        }
                    }
                    catch(Exception e)
                    {
                        // A file that fails to copy is left out, and the rest still go into the
                        // zip.
                        Console.WriteLine(e.ToString());
                    }
                }
                Utils.Zip(pathDir, tempZip);
                // 开始上传文件进行转换
                var retData = await User.Shared().CreateTask(tempZip, "pdf", "");
                string retFileName = DateTime.Now.ToString("yyMMddHHmmss") + ".zip";
                // The task reply must have status 1. Its pid names the task, and statusCode says
                // whether the file still has to be uploaded (0) or can be polled at once (2); any
                // other value ends with an error toast.
                if ((int)retData["status"] == 1)
                {
                    string tid = retData["pid"].ToString();
                    int statusCode = (int)retData["statusCode"];
                    if(statusCode == 0)
                    {
                        // Upload result 0 starts polling, -1 means the file is too large, and any
                        // other value counts as a failed conversion.
                        int retUpload = await User.Shared().UploadTaskFile(tid, tempZip);
                        if(retUpload == 0)
                        {
                            CheckTaskResult(tid, retFileName);
                        }
                        else if(retUpload == -1)
                        {
                            // Hiding the loading view and showing toasts are UI work, so each exit
                            // from this thread posts them to the main thread.
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await Utils.HideLoading(true);
                                CrossToastPopUp.Current.ShowToastError("文件过大!",
                                    ToastLength.Short);
                            });
                            return;
                        }
                        else
                        {
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await Utils.HideLoading(true);
                                CrossToastPopUp.Current.ShowToastError("转换失败!",
                                    ToastLength.Short);
                            });
                            return;
                        }
                    }
                    else if(statusCode == 2)
                    {
                        CheckTaskResult(tid, retFileName);
                    }
                    else
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await Utils.HideLoading(true);
                            CrossToastPopUp.Current.ShowToastError("转换失败!", 
                                ToastLength.Short);
                        });
                        return;
                    }
                }
                else
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Utils.HideLoading(true);
                        CrossToastPopUp.Current.ShowToastError("转换失败!",
                            ToastLength.Short);
                    });
                    return;
                }
                // From here CheckTaskResult hides the loading and reports the result.
            }).Start();
        }

        /// <summary>
        /// Polls the server for task tid every 4 seconds on a System.Timers.Timer. The closure
        /// shares the timer variable with every tick, and setting it to null is how a finished tick
        /// tells later ticks to stop. filePath only supplies the name of the saved PDF.
        /// </summary>
        void CheckTaskResult(string tid, string filePath)
        {
            // 定时检查文件
            System.Timers.Timer timer = new System.Timers.Timer();
            timer.Interval = 4000;
            int retryCount = 0;
            timer.Elapsed += async (sender, e) =>
            {
                // A tick that fires after the timer has been stopped and cleared does nothing.
                if (timer == null)
                    return;
                var retData = await User.Shared().CheckTaskResult(tid, "pdf");
                // Status 0 means the PDF is ready; any other status counts as one failed check.
                if((int)retData["status"] == 0)
                {
                    // Another tick may have finished while this one waited on the server.
                    if (timer == null)
                        return;
                    timer.Stop();
                    timer.Close();
                    timer = null;

                    // The saved name keeps the timestamp name and swaps its extension, so a name
                    // ending in .zip is saved as the same name ending in .pdf.
                    string saveFileName = Path.GetFileName(filePath).Replace(Path.GetExtension(filePath), ".pdf");
                    string savePath = PathManager.SavePathFile(saveFileName);
                    await User.Shared().DownloadTaskFile(tid, savePath);

                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Utils.HideLoading(true);
                        CrossToastPopUp.Current.ShowToastSuccess("转换成功!",
                            ToastLength.Short);
                    });
                }
                else
                {
                    // 重试过多，转换失败
                    if(retryCount == 20)
                    {
                        // retryCount starts at 0 and is checked before it is incremented, so the
                        // 21st failed check stops polling, about 84 seconds after the timer
                        // starts.
                        timer.Stop();
                        timer.Close();
                        timer = null;
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await Utils.HideLoading(true);
                            CrossToastPopUp.Current.ShowToastError("转换失败!",
                                ToastLength.Short);
                        });
                    }
                    retryCount++;
                }
            };
            timer.Start();
        }

        /// <summary>
        /// Replaces the whole collection with the chosen album images, so earlier entries,
        /// including a "[*]" entry, are dropped; failures are only logged.
        /// </summary>
        public async Task TakePhotoAsync()
        {
            try
            {
                IList<MediaFile> images = await DependencyService.Get<IExtService>().ImagesFromAlbum(true);

                MediaFiles = new ObservableCollection<MediaFile>(images);
            }
            catch (Exception e)
            {
                Console.WriteLine(String.Format("CapturePhotoAsync THREW: {0}", e));
            }
        }

        /// <summary>
        /// Unlike TakePhotoAsync, this keeps existing entries and inserts each picked image before
        /// the current last entry, in the order returned.
        /// </summary>
        public async void AddFromAlbum()
        {
            try
            {
                var extService = DependencyService.Get<IExtService>();
                IList<MediaFile> images = await extService.ImagesFromAlbum(true);
                foreach (MediaFile mf in images)
                {
                    MediaFiles.Insert(mediaFiles.Count - 1, mf);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(String.Format("CapturePhotoAsync THREW: {0}", e));
            }
        }

        /// <summary>
        /// Opens the file library page and adds the files the user selects there. The SelectedEvent
        /// handler runs whenever that page raises it, after this method has already returned.
        /// </summary>
        public void AddFromMyFiles()
        {
            FilesPage fp = new(false, false);
            Shell.Current.CurrentPage.Navigation.PushAsync(fp);
            fp.SelectedEvent += (fileItems) => 
            {
                foreach(var nfile in fileItems)
                {
                    // Folders in the selection are skipped, and each file gets a preview path
                    // built for it.
                    if(!nfile.IsDir)
                    {
                        MediaFile mf = new()
                        {
                            FileName = nfile.Name,
                            Path = nfile.Path,
                            PreviewPath = ThumbManager.PreviewForImage(nfile.Path, true),
                            Thumb = nfile.Icon,
                            Type = MediaFileType.Image,
                        };
                        MediaFiles.Insert(mediaFiles.Count - 1, mf);
                    }
                }
            };
        }

        public async void AddFromWebImage()
        {
            try
            {
                var extService = DependencyService.Get<IExtService>();
                string pb = await extService.GetPasteboard();
                if(pb == null || (!pb.ToLower().StartsWith("http://") && !pb.ToLower().StartsWith("https://")))
                {
                    pb = "";
                }
                string retUrl = await Shell.Current.CurrentPage.DisplayPromptAsync("输入图片网络链接", null, "确定", "取消"
                    , null, -1, null, pb);

                // Cancel or an empty answer ends the method without downloading.
                if(retUrl == null || retUrl == "")
                {
                    return;
                }

                    // 下载图片
                WebClient client = new WebClient();
                client.Credentials = CredentialCache.DefaultNetworkCredentials;
                // The temp file name is the md5 string of the URL with its dashes removed, so the
                // same link always maps to the same file.
                string md5Name = ThumbManager.md5(retUrl);
                md5Name = md5Name.Replace("-", "");

                string filePath = PathManager.TempPathFile(md5Name);
                // 先根据地址生成文件名
                await client.DownloadFileTaskAsync(retUrl, filePath);
                // 根据 content-type 修改
                string ext = ExtensionFromContentType(client.ResponseHeaders["content-type"]);

                // File.Move fails if the destination exists, so any copy left by an earlier
                // download of the same URL is deleted first.
                File.Delete(filePath + "." + ext);
                File.Move(filePath, filePath + "." + ext);

                string retFilePath = filePath + "." + ext;
                MediaFile mf = new()
                {
                    FileName = Path.GetFileName(retFilePath),
                    Path = retFilePath,
                    PreviewPath = retFilePath,
                    Thumb = retFilePath,
                    Type = MediaFileType.Image,
                };
                MediaFiles.Insert(MediaFiles.Count - 1, mf);
            }
            catch (Exception e)
            {
                // Any failure, including a rejected content type, ends with one error toast and
                // nothing added.
                CrossToastPopUp.Current.ShowToastError("下载出错！",
                        ToastLength.Short);
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Adds files picked from device storage, keeping only those whose extension is in
        /// ThumbManager's readable image types.
        /// </summary>
        public async void AddFromDevice()
        {
            try
            {
                FileResult[] result = (await FilePicker.PickMultipleAsync(null))
                    .ToList().ToArray();

                for(int i = 0; i < result.Length; i++)
                {
                    FileResult nFile = result[i];
                    // The extension is compared without its dot and in upper case, so photo.jpg is
                    // checked as JPG.
                    var ext = Path.GetExtension(nFile.FullPath).Replace(".", "").ToUpper();
                    if (ThumbManager.ImageTypesReadingSupport().Contains(ext))
                    {
                        Console.WriteLine(nFile.FullPath);
                        string path = nFile.FullPath;
                        var thumb = ThumbManager.ThumbForFile(nFile.FullPath);
                        MediaFile mf = new()
                        {
                            FileName = nFile.FileName,
                            Path = path,
                            Type = MediaFileType.Image,
                            Thumb = thumb,
                        };
                        MediaFiles.Insert(mediaFiles.Count - 1, mf);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }
        }

        /// <summary>
        /// Downloads a page, pulls every img source out of its HTML, and adds each image that
        /// downloads and has an acceptable content-type.
        /// </summary>
        private async void AddFromWebPage()
        {
            try
            {
                var extService = DependencyService.Get<IExtService>();
                string pb = await extService.GetPasteboard();

                if (pb == null || (!pb.ToLower().StartsWith("http://") && !pb.ToLower().StartsWith("https://")))
                {
                    pb = "";
                }
                string retUrl = await Shell.Current.CurrentPage.DisplayPromptAsync("输入网页链接地址", null, "确定", "取消"
                    , null, -1, null, pb);

                if (retUrl == null || retUrl == "")
                {
                    return;
                }

                // 根据地址下载网页
                string strHtml = await Task.Run(() => GetHtmlFromUrl(retUrl));
                // 解析网页中的图片地址
                string[] retArray = GetImgsFromHtml(strHtml);

                // Each image has its own try, so a bad image is logged and skipped while the rest
                // are still added.
                foreach(string retImgUrl in retArray)
                {
                    string imgUrl = retImgUrl;
                    // Sources starting with // get http: in front. Other sources are resolved
                    // against the page address, so img/a.png on a page in /dir/ becomes
                    // /dir/img/a.png on the same host, and absolute sources stay as they are.
                    if(retImgUrl.StartsWith("//"))
                    {
                        imgUrl = "http:" + retImgUrl;
                    }
                    else if (Uri.TryCreate(new Uri(retUrl), retImgUrl, out Uri absUrl))
                    {
                        // Relative sources are resolved against the page's address.
                        imgUrl = absUrl.AbsoluteUri;
                    }
                    // 下载图片
                    WebClient client = new WebClient();
                    client.Credentials = CredentialCache.DefaultNetworkCredentials;
                    string md5Name = ThumbManager.md5(imgUrl);
                    md5Name = md5Name.Replace("-", "");

                    string filePath = PathManager.TempPathFile(md5Name);
                    try
                    {
                        // 先根据地址生成文件名
                        await client.DownloadFileTaskAsync(imgUrl, filePath);
                        // 根据 content-type 修改
                        string ext = ExtensionFromContentType(client.ResponseHeaders["content-type"]);

                        File.Delete(filePath + "." + ext);
                        File.Move(filePath, filePath + "." + ext);

                        string retFilePath = filePath + "." + ext;
                        MediaFile mf = new()
                        {
                            FileName = Path.GetFileName(retFilePath),
                            Path = retFilePath,
                            PreviewPath = retFilePath,
                            Thumb = retFilePath,
                            Type = MediaFileType.Image,
                        };
                        MediaFiles.Insert(MediaFiles.Count - 1, mf);
                    }
                    catch(Exception e)
                    {
                        Console.WriteLine(e.ToString());
                    }
                }
            }
            catch(Exception e)
            {
                // Reached when the prompt fails or the page itself can't be fetched, since
                // GetHtmlFromUrl rethrows download errors.
                CrossToastPopUp.Current.ShowToastError("下载出错！",
                        ToastLength.Short);
                Console.WriteLine(e.ToString());
            }
        }

        /// 根据 content-type 得到文件扩展名
        private static string ExtensionFromContentType(string contentType)
        {
            // Strips the image/ prefix, so image/png gives png. Anything that can't serve as a
            // bare file extension is rejected: text/html stays text/html, differs from its
            // GetFileName result html, and throws.
            string ext = contentType.Replace("image/", "");
            if (ext.Length == 0
                || ext != Path.GetFileName(ext)
                || ext.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new InvalidDataException("Unexpected content type: " + contentType);
            }
            return ext;
        }

        /// 根据网络地址下载网页的Html内容
        private string GetHtmlFromUrl(string webUrl)
        {
            try
            {
                // Downloads synchronously; AddFromWebPage calls it through Task.Run so the UI
                // thread stays free.
                WebClient wc = new WebClient();
                wc.Credentials = CredentialCache.DefaultCredentials;
                byte[] pageData = wc.DownloadData(webUrl);
                // The bytes are decoded with Encoding.Default, whatever charset the page declares.
                string htmlData = Encoding.Default.GetString(pageData);
                Console.WriteLine(htmlData);
                return htmlData;
            }
            catch (WebException webExc)
            {
                Console.WriteLine(webExc.Message.ToString());
                // A failed download is passed on, so the caller reports it.
                throw;
            }
        }

        /// 从Html代码中获取所有图片URL   
        private string[] GetImgsFromHtml(string htmlText)
        {
            //定义正则表达式用来匹配 img 标签
            Regex rgImg = new Regex(@"<img\b[^<>]*?\bsrc[\s\t\r\n]*=[\s\t\r\n]*[""']?[\s\t\r\n]*(?<imgUrl>[^\s\t\r\n""'<>]*)[^<>]*?/?[\s\t\r\n]*>", RegexOptions.IgnoreCase);
                        
             //搜索匹配的字符串
            MatchCollection matches = rgImg.Matches(htmlText);
            // Each match yields one src value: the text after src=, optional quotes and
            // whitespace, up to the next whitespace, quote or angle bracket. Tag and attribute
            // names match in any letter case. The array has one slot per match, in page order, and
            // is empty when nothing matches.
            int i = 0;
            string[] sUrlList = new string[matches.Count];

            //取得匹配项列表
            foreach (Match match in matches)
                sUrlList[i++] = match.Groups["imgUrl"].Value;
            return sUrlList;
        }
    }
}
