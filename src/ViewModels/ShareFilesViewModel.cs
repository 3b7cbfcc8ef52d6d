/*
 * Lists the entries of one folder as file items, keeps that list in step with FileServer's add,
 * move and remove events, and runs document conversion as a remote task. A conversion flows from
 * the choice in OnMoreClicked to ConvertFormats, which checks the type and VIP status, creates the
 * task and uploads the file when asked, then to CheckTaskResult, which polls and downloads the
 * result. The loading indicator shown at the start is hidden on the main thread when the chain
 * ends in success or a handled failure. LoadPath must run first, since the event handlers and
 * OrgPath depend on it.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Timers;
using Xamarin.Forms;
using FormatConvert_Mobile.Views;
using FormatConvert_Mobile.Services;
using System.IO;
using System.Collections.Generic;
using Plugin.Toast;
using Plugin.Toast.Abstractions;
using System.Linq;
using System.IO.Compression;
using FormatConvert_Mobile;
using Newtonsoft.Json.Linq;

namespace FormatConvert_Mobile.ViewModels
{
    public class ShareFilesViewModel : BaseViewModel
    {
        ObservableCollection<FileItem> orgItems;
        ObservableCollection<FileItem> curItems;
        string title;
        /// <summary>
        /// The folder currently listed; the add and remove handlers ignore events for any other
        /// folder.
        /// </summary>
        public string OrgPath{get;set;}
        public ObservableCollection<FileItem> CurItems {
            get => curItems;
            set { SetProperty(ref curItems, value); }
        }
        public string PageTitle {
            get => title;
            set { SetProperty(ref title, value); }
        }
        public Command<FileItem> ItemTapped {get;}
        public Command<FileItem> MoreTapped {get;}
        /// <summary>
        /// Each instance adds these handlers, and they read CurItems, which stays null until
        /// LoadPath runs.
        /// </summary>
        public ShareFilesViewModel()
        {
            ItemTapped = new Command<FileItem>(OnItemSelected);
            MoreTapped = new Command<FileItem>(OnMoreClicked);
            // New items are appended at the end, not placed in sorted order.
            FileServer.FileItemAddedDelegate += (FileItem fi, string path) => {
                if(path != OrgPath)
                    return;
                CurItems.Add(fi);
            };
            // Unlike the other two handlers this one does not compare folders: any listed item
            // whose path equals oldPath takes newPath and its file name.
            FileServer.FileItemMovedDelegate += (string oldPath, string newPath) => {
                FileItem orgFile = null;
                foreach (var e in CurItems)
                {
                    if(e.Path == oldPath)
                    {
                        e.Path = newPath;
                        e.Name = Path.GetFileName(newPath);
                        orgFile = e;
                        break;
                    }
                }
                // When no item matched, nothing shown changes.
                if(orgFile == null)
                    return;
                // The item is removed and re-inserted at the same index so bound lists redraw its
                // new name and path.
                var index = CurItems.IndexOf(orgFile);
                CurItems.Remove(orgFile);
                CurItems.Insert(index, orgFile);
            };
            FileServer.FileItemRemovedDelegate += (string fullPath, string path) => {
                if(path != OrgPath)
                    return;
                FileItem removeFi = null;
                foreach (var fi in CurItems)
                {
                    if(fi.Path == fullPath)
                    {
                        removeFi = fi;
                        break;
                    }
                }
                CurItems.Remove(removeFi);
            };
        }
        /// <summary>
        /// Rebuilds the list from scratch and replaces CurItems, so bound views get a new
        /// collection rather than incremental changes. The tips line holds the last-write time and,
        /// for files, the size.
        /// </summary>
        public void LoadPath(string path)
        {
            var fileEntries = Directory.GetFileSystemEntries(path);
            var items = new List<FileItem>();
            foreach(var fileEntry in fileEntries)
            {
                var fi = new FileInfo(fileEntry);
                // Anything that is not an existing file counts as a folder, keeping the folder
                // icon and getting no size.
                bool bIsDir = !File.Exists(fileEntry);
                var fileIcon = "folder.png";
                var tips = fi.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss");
                if(!bIsDir)
                {
                    fileIcon = ThumbManager.ThumbForFile(fileEntry);
                    // Sizes above 1 MB are shown in M, the rest in K, with one decimal: 2,621,440
                    // bytes gives 2.5M, 512,000 bytes gives 500.0K, and exactly 1,048,576 bytes
                    // gives 1024.0K because the test is strictly greater.
                    float sizeMB = (fi.Length / 1024f) / 1024f;
                    tips += "    " + (sizeMB > 1 ? sizeMB : fi.Length / 1024f).ToString("0.0") + (sizeMB > 1 ? "M" : "K");
                }
                var filefi = new FileItem { 
                    Path = fileEntry,
                    Name = fi.Name,
                    Icon = fileIcon,
                    IsDir = bIsDir,
                    OpIcon = "more.png",
                    ModifyTime = tips
                 };
                items.Add(filefi);
            }
            CurItems = new ObservableCollection<FileItem>(items);
            orgItems = CurItems;
            OrgPath = path;
            PageTitle = "共享的文件";
        }
        public void OnLayoutType(int layoutIndex)
        {
        }
        async void OnItemSelected(FileItem item)
        {
            if (item == null)
                return;
        }
        /// <summary>
        /// A PDF gets an action sheet of eight output formats; any other file gets a prompt to
        /// convert to pdf. Cancel or an unlisted choice starts nothing. Exceptions, including a
        /// failed cast when the current page is not a ShareFilesPage, are only written to the
        /// console.
        /// </summary>
        async void OnMoreClicked(FileItem item)
        {
            if(item == null)
                return;
            try{
                var filesPage = (ShareFilesPage)Shell.Current.CurrentPage;
                if(Path.GetExtension(item.Path).Replace(".", "").ToLower() == "pdf")
                {
                    string ret = await filesPage.DisplayActionSheet("选择转换类型", "取消", "", new string[]{
                        "docx", "xlsx", "pptx", "1张长图", "多张图", "html", "vsdx", "epub"
                    });
                    // Both image choices produce png: the single long image passes no extra
                    // argument, while the several-images choice passes "multi", which
                    // CheckTaskResult later reads back to unpack a zip.
                    if(ret == "docx")
                        ConvertFormats(item.Path, "pdf", "docx", "");
                    else if(ret == "xlsx")
                        ConvertFormats(item.Path, "pdf", "xlsx", "");
                    else if(ret == "pptx")
                        ConvertFormats(item.Path, "pdf", "pptx", "");
                    else if(ret == "1张长图")
                        ConvertFormats(item.Path, "pdf", "png", "");
                    else if(ret == "多张图")
                        ConvertFormats(item.Path, "pdf", "png", "multi");
                    else if(ret == "html")
                        ConvertFormats(item.Path, "pdf", "html", "");
                    else if(ret == "vsdx")
                        ConvertFormats(item.Path, "pdf", "vsdx", "");
                    else if(ret == "epub")
                        ConvertFormats(item.Path, "pdf", "epub", "");
                }
                else
                {
                    // inType is left empty so ConvertFormats skips its pdf-only check.
                    bool bConfirm = await filesPage.DisplayAlert("提示", "是否转换为pdf文档？", "转换", "取消");
                    if(bConfirm)
                        ConvertFormats(item.Path, "", "pdf", "");
                }
            }catch(Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        /// <summary>
        /// Starts a conversion and returns before it finishes; results appear only as toasts. The
        /// current Shell page must be a ShareFilesPage, since it is cast without a check.
        /// </summary>
        public async void ConvertFormats(string inFile, string inType, string outType, string extArg){
            var filesPage = (ShareFilesPage)Shell.Current.CurrentPage;
            var inExt = Path.GetExtension(inFile).ToLower().Replace(".","");
            if(!HomePage.allTypes.Contains(inExt))
            {
                return;
            }

            // With inType "pdf" the source must itself have a pdf extension; an empty inType only
            // needs an extension listed in HomePage.allTypes, and any other extension ends the
            // call with no message.
            if(inType == "pdf" && (inExt != inType))
            {
                await filesPage.DisplayAlert("提示","请选择Pdf文件！","确定");
                return;
            }

            if(!User.Shared().IsVip() && !User.Shared().IsDev())
            {
                string ret = await filesPage.DisplayActionSheet("VIP用户可以转换", "取消", null, new string[]{
                    "升级VIP"});
                if(ret == "升级VIP")
                {
                    var page = new StorePage();
                    // The conversion is not run now; when the store page finishes and the user has
                    // become VIP, the same call is repeated with the same arguments.
                    page.FinishedEvent = () => {
                        if(User.Shared().IsVip())
                        {
                            ConvertFormats(inFile, inType, outType, extArg);
                        }
                    };
                    await filesPage.Navigation.PushModalAsync(page);
                }
                return;
            }
            Utils.ShowLoading("处理中...", false);
            // The new thread only runs the async lambda up to its first unfinished await, and the
            // rest resumes on whatever thread the awaited task completes on, so all UI work goes
            // through BeginInvokeOnMainThread.
            new Thread(async ()=>{
                JObject ret = await User.Shared().CreateTask(inFile, outType, extArg);
                // status 1 means the task was created and pid is its id. statusCode 0 requires an
                // upload before polling, 2 goes straight to polling with no upload, and any other
                // code ends in the failure toast.
                if((int)ret["status"] == 1)
                {
                    string tid = ret["pid"].ToString();
                    int retCode = (int)ret["statusCode"];
                    if(retCode == 0)
                    {
                        //上传文件
                        int uploadRet = await User.Shared().UploadTaskFile(tid, inFile);
                        // An upload result of 0 starts polling, -1 shows the file-too-large toast
                        // and anything else the generic failure toast.
                        if(uploadRet == 0)
                        {
                            CheckTaskResult(tid, inFile, outType);
                        }
                        else if(uploadRet == -1)
                        {
                            Device.BeginInvokeOnMainThread(async () => {
                                await Utils.HideLoading();
                                CrossToastPopUp.Current.ShowToastError("文件过大!", ToastLength.Short);
                            });
                        }
                        else
                        {
                            Device.BeginInvokeOnMainThread(async () => {
                                await Utils.HideLoading();
                                CrossToastPopUp.Current.ShowToastError("转换失败!", ToastLength.Short);
                            });
                        }
                    }
                    else if(retCode == 2)
                    {
                        CheckTaskResult(tid, inFile, outType);
                    }
                    else
                    {
                        Device.BeginInvokeOnMainThread(async () => {
                            await Utils.HideLoading();
                            CrossToastPopUp.Current.ShowToastError("转换失败!", ToastLength.Short);
                        });
                    }
                }else
                {
                    Device.BeginInvokeOnMainThread(async () => {
                        await Utils.HideLoading();
                        CrossToastPopUp.Current.ShowToastError("转换失败!", ToastLength.Short);
                    });
                }
            }).Start();
        }
        
        /// <summary>
        /// Polls every 4000 ms until the task reports status 0 or 21 polls have come back
        /// unfinished. Timer ticks run on pool threads and can overlap while one awaits, so the
        /// captured timer is set to null once polling ends, and the checks on it drop any tick that
        /// arrives afterwards.
        /// </summary>
        void CheckTaskResult(string tid, string filePath, string outType)
        {
            var timer = new System.Timers.Timer();
            timer.Interval = 4000;
            int retryCount = 0;
            timer.Elapsed += async (object e, ElapsedEventArgs i) => {
                if(timer == null)
                    return;
                JObject retJson = await User.Shared().CheckTaskResult(tid, outType);
                // Polling is stopped before the download starts, so a later tick cannot start a
                // second download.
                if((int)retJson["status"] == 0)
                {
                    if(timer == null)
                        return;
                    timer.Stop();
                    timer.Close();
                    timer = null;
                    // The output is named after the input with the new extension: report.pdf
                    // converted to png becomes report.png in the folder chosen by
                    // PathManager.SavePathFile.
                    var outFile = PathManager.SavePathFile(Path.GetFileNameWithoutExtension(filePath) + "."+outType);
                    await User.Shared().DownloadTaskFile(tid, outFile);
                    // For a PDF turned into several images the download is a zip: it is unpacked
                    // into a folder named after the output without its extension (report.png gives
                    // report), any existing folder of that name is deleted first so extraction
                    // does not hit existing files, and the zip is then removed.
                    if (filePath.ToLower().EndsWith(".pdf") && outType == "png" && retJson["extArg"].ToString()=="multi")
                    {
                        var imgDir = Path.ChangeExtension(outFile, null);
                        if (Directory.Exists(imgDir))
                            Directory.Delete(imgDir, true);
                        Directory.CreateDirectory(imgDir);
                        ZipFile.ExtractToDirectory(outFile, imgDir);
                        File.Delete(outFile);
                    }
                    Device.BeginInvokeOnMainThread(async () => {
                        await Utils.HideLoading();
                        CrossToastPopUp.Current.ShowToastSuccess("转换成功!", ToastLength.Short);
                    });
                }
                else{
                    // retryCount counts unfinished polls from 0, so the 21st, about 84 seconds
                    // after the start, ends polling with the failure toast.
                    if(retryCount == 20)
                    {
                        timer.Stop();
                        timer.Close();
                        timer = null;
                        Device.BeginInvokeOnMainThread(async () => {
                            await Utils.HideLoading();
                            CrossToastPopUp.Current.ShowToastError("转换失败!", ToastLength.Short);
                        });
                    }
                    retryCount++;
                }
            };
            timer.Start();
        }
    }
}
