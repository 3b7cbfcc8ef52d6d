/*
 * Backs the file list page by listing one folder under the app's save root as FileItem rows,
 * sorting and filtering them, and running actions on each row such as open, delete, rename, move,
 * share and format conversion. LoadPath fills both the shown list and orgItems. Searching filters
 * orgItems, and an empty search restores it. LoadPath also records OrgPath, so the file server's
 * add and remove events only touch the folder on screen. In pick mode, taps mark rows in
 * selectedItems, which OnUse hands to the page's SelectedEvent. Conversion creates a remote task
 * and uploads the file on a worker thread, then polls on a timer and downloads the result into the
 * save root.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Timers;
using FormatConvert_Mobile.Views;
using Newtonsoft.Json.Linq;
using Plugin.Toast;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace FormatConvert_Mobile.ViewModels
{
    public class FilesViewModel : BaseViewModel
    {
        /// <summary>
        /// Unfiltered list for the shown folder; search filters from it and an empty search puts it
        /// back into CurItems.
        /// </summary>
        ObservableCollection<FileItem> orgItems;

        ObservableCollection<FileItem> curItems;
        public ObservableCollection<FileItem> CurItems
        {
            get => curItems;
            set => SetProperty(ref curItems, value);
        }

        public string OrgPath { get; set; }

        /// <summary>
        /// Rows selected in pick mode; LoadPath does not clear it, so selections made in one folder
        /// stay while browsing another.
        /// </summary>
        List<FileItem> selectedItems;
        public List<FileItem> SelectedItems => selectedItems;

        private string title;

        private string tipsText;
        public string PageTitle
        {
            get => title;
            set => SetProperty(ref title, value);
        }
        
        public string TipsText
        {
            get => tipsText;
            set => SetProperty(ref tipsText, value);
        }
        public Command<FileItem> ItemTapped { get; }
        public Command<FileItem> MoreTapped { get; }
        public Command NewFolderCommand { get; }
        public Command BackParentFolder { get; }
        public Command MobilePCSendCommand { get; }
        public Command<string> SearchCommand { get; }
        public Command UseCommand { get; }
        /// <summary>
        /// Wires the commands and subscribes to the file server's events; the handlers edit
        /// CurItems, so LoadPath must have run before any event arrives.
        /// </summary>
        public FilesViewModel()
        {
            TipsText = "点击右上角电脑按钮开始互传";
            ItemTapped = new Command<FileItem>(OnItemSelected);
            MoreTapped = new Command<FileItem>(OnMoreClicked);
            NewFolderCommand = new Command(OnNewFolder);
            BackParentFolder = new Command(OnBackParentFolder);
            MobilePCSendCommand = new Command(OnMobilePCSend);
            SearchCommand = new Command<string>(OnSearch);
            UseCommand = new Command(OnUse);

            selectedItems = new List<FileItem>();
            // An upload is shown only when its folder path equals OrgPath, the folder on screen.
            FileServer.FileItemAddedDelegate += (FileItem fi, string path) => {
                if (path == OrgPath) 
                {
                    CurItems.Add(fi);
                }
            };
            // Unlike add and remove, this handler does not check the folder; an oldPath that is not
            // listed changes nothing.
            FileServer.FileItemMovedDelegate += (oldPath, newPath) =>
            {
                FileItem tmpItem = null;
                foreach (var item in CurItems)
                {
                    if (item.Path == oldPath)
                    {
                        item.Path = newPath;
                        item.Name = Path.GetFileName(newPath);
                        tmpItem = item;
                        break;
                    }
                }
                if (tmpItem == null)
                    return;
                // Removing and reinserting at the same index makes the list redraw the renamed row
                // in place.
                int ind = CurItems.IndexOf(tmpItem);
                CurItems.Remove(tmpItem);
                CurItems.Insert(ind, tmpItem);
            };
            // fullPath is the removed entry and path is its folder; nothing changes unless that
            // folder is shown.
            FileServer.FileItemRemovedDelegate += (fullPath, path) => {
                if (path != OrgPath) return;
                FileItem f = null;
                foreach (var item in CurItems)
                {
                    if (item.Path == fullPath)
                    {
                        f = item;
                        break;
                    }
                }
                CurItems.Remove(f);
            };
        }

        /// <summary>
        /// 0 sorts newest first, 1 by name, 2 by extension; the value is kept across LoadPath
        /// calls, so a newly opened folder uses the last order.
        /// </summary>
        int sortType = 0;

        /// <summary>
        /// Serves the save root through FileServer and puts the phone's address on port 8080 into
        /// the tips line.
        /// </summary>
        public void StartServer()
        {
            FileServer.StartServer(PathManager.SavePath());
            TipsText = "电脑浏览器输入：http://" + FileServer.GetLocalIp() + ":8080开始互传文件";
        }

        /// <summary>
        /// Resets the tips line and passes on FileServer's result.
        /// </summary>
        public bool StopServer()
        {
            TipsText = "点击右上角电脑按钮开始互传";
            return FileServer.StopServer();
        }

        /// <summary>
        /// Rebuilds the list from the directory's entries. The current Shell page must be a
        /// FilesPage, whose IsBrowser picks the row icon: more.png for the action menu or
        /// unselected.png for pick mode.
        /// </summary>
        public void LoadPath(string path) 
        {
            bool isBrowser = ((FilesPage)Shell.Current.CurrentPage).IsBrowser;

            string[] entries = Directory.GetFileSystemEntries(path);
            List<FileItem> itemList = new List<FileItem>();
            foreach (string entry in entries)
            {
                var fInfo = new FileInfo(entry);
                // Anything that is not an existing file is treated as a folder.
                bool bFolder = !File.Exists(entry);
                string icon = "folder.png";
                string sMT = fInfo.LastWriteTime.ToString("yyyy-MM-dd HH:mm:ss");

                if (!bFolder)
                {
                    icon = ThumbManager.ThumbForFile(entry);

                    // Sizes over 1 MiB show in M, otherwise in K, with one decimal: 2,621,440
                    // bytes gives 2.5M and 512,000 bytes gives 500.0K. The size is appended after
                    // four spaces.
                    float mSize = fInfo.Length / (1024f * 1024f);
                    sMT += "    " + (mSize > 1 ? mSize : fInfo.Length / (1024f)).ToString("0.0") + (mSize > 1 ? "M" : "K");
                }
                var item = new FileItem() { 
                    Path = entry,
                    Name = fInfo.Name,
                    Icon = icon,
                    IsDir = bFolder,
                    OpIcon = isBrowser ? "more.png" : "unselected.png",
                    ModifyTime = sMT
                };

                itemList.Add(item);
            }
            switch (sortType)
            {
                case 0: 
                    {
                        // ModifyTime starts with a yyyy-MM-dd HH:mm:ss stamp, so text order is
                        // time order and Reverse puts the newest first.
                        CurItems = new ObservableCollection<FileItem>(itemList.OrderBy(i => i.ModifyTime).Reverse());
                        orgItems = CurItems;
                    }
                    break;
                case 1:
                    {
                        CurItems = new ObservableCollection<FileItem>(itemList.OrderBy(i => i.Name));
                        orgItems = CurItems;
                    }
                    break;
                case 2:
                    {
                        CurItems = new ObservableCollection<FileItem>(itemList.OrderBy(i => Path.GetExtension(i.Name)));
                        orgItems = CurItems;
                    }
                    break;
            }
            
            orgItems = CurItems;
            OrgPath = path;
            // The title is the path relative to the save root; the root itself gets a default
            // title.
            PageTitle = path.Replace(PathManager.SavePath(), "");
            if (PageTitle == "")
                PageTitle = "我的文件库";
        }

        /// <summary>
        /// Matches names against orgItems as a case-insensitive substring, so "PDF" matches
        /// "Report.pdf". An empty string restores the full list.
        /// </summary>
        public void OnSearch(string searchText)
        {
            if (searchText == "")
            {
                if (orgItems != null)
                    CurItems = orgItems;
                return;
            }
            List<FileItem> filterItem = new List<FileItem>();
            string lowercaseSearchText = searchText.ToLower();
            foreach (var item in orgItems)
            {
                if (item.Name.ToLower().Contains(lowercaseSearchText))
                {
                    filterItem.Add(item);
                    continue;
                }
            }
            CurItems = new ObservableCollection<FileItem>(filterItem);
        }
        /// <summary>
        /// Re-sorts the rows currently shown rather than rereading the folder, and makes that
        /// sorted list the new orgItems; choosing the order already in use does nothing.
        /// </summary>
        public void OnSorted(int sortIndex)
        {
            if (sortIndex == sortType)
                return;
            sortType = sortIndex;
            switch (sortIndex)
            {
                case 0:
                    {
                        CurItems = new ObservableCollection<FileItem>(CurItems.OrderBy(i => i.ModifyTime).Reverse());
                        orgItems = CurItems;
                    }
                    break;
                case 1:
                    {
                        CurItems = new ObservableCollection<FileItem>(CurItems.OrderBy(i => i.Name));
                        orgItems = CurItems;
                    }
                    break;
                case 2:
                    {
                        CurItems = new ObservableCollection<FileItem>(CurItems.OrderBy(i => System.IO.Path.GetExtension(i.Name)));
                        orgItems = CurItems;
                        break;
                    }
            }
        }
        public void OnLayoutType(int layoutIndex)
        {
        }

        /// <summary>
        /// A folder opens in place. A file opens the image previewer over every file row currently
        /// shown, in list order, with folders skipped.
        /// </summary>
        async void OnItemSelected(FileItem item)
        {
            if (item == null)
                return;

            if (item.IsDir)
            {
                LoadPath(item.Path);
            } else
            {
                IExtService extService = DependencyService.Get<IExtService>(DependencyFetchTarget.GlobalInstance);
                List<string> srcFiles = new List<string>();
                // srcIdx is the tapped file's position among files only: for rows folder, a.jpg,
                // b.jpg, tapping b.jpg gives paths a.jpg, b.jpg and index 1.
                int srcIdx = 0;
                {
                    int cnt = 0;
                    foreach (var it in curItems)
                    {
                        if (it.IsDir)
                            continue;
                        if (it == item) 
                        {
                            srcIdx = cnt;
                        }
                        srcFiles.Add(it.Path);
                        ++cnt;
                    }
                }
                
                extService.PreviewImages(srcFiles.ToArray(), srcIdx);
            }
        }

        /// <summary>
        /// In browse mode this shows the item action menu; in pick mode it toggles selection. Any
        /// exception is logged and shown as a failed operation.
        /// </summary>
        async void OnMoreClicked(FileItem item)
        {
            if (item == null)
                return;
            try
            {
                // Needs the current page to be a FilesPage, since its mode picks between the
                // action menu and selection.
                var filesPage = (FilesPage)Shell.Current.CurrentPage;
                if (filesPage.IsBrowser)
                {
                    string[] actionSheetContent = null;
                    if (item.IsDir)
                    {
                        actionSheetContent = new string[] { "移动", "重命名", "删除" };
                    } 
                    else
                    {
                        actionSheetContent = new string[] { "转换格式", "分享", "移动", "重命名", "删除" };
                    }
                    // The chosen text is matched against the sheet entries below; cancelling or
                    // dismissing matches none of them and does nothing.
                    string action = await Shell.Current.CurrentPage.DisplayActionSheet(null, "取消", null, actionSheetContent);
                    Console.WriteLine($"Action: {action}");

                    if (action == "删除")
                    {
                        // Folders are deleted with their contents, and the row is removed only
                        // after the delete returns, since an exception skips straight to the
                        // catch.
                        if (item.IsDir)
                            Directory.Delete(item.Path, true);
                        else
                            File.Delete(item.Path);
                        CurItems.Remove(item);
                    }
                    else if (action == "移动")
                    {
                        await Shell.Current.CurrentPage.Navigation.PushAsync(new FoldersPage(item.Path));
                    }
                    else if (action == "转换格式")
                    {
                        string fileExt = Path.GetExtension(item.Path).Replace(".", "").ToLower();
                        // PDFs get their own list of targets. Both image choices produce png. The
                        // one passing multi expects a zip, which CheckTaskResult unpacks when the
                        // server returns that argument.
                        if (fileExt == "pdf")
                        {
                            string convertType = await filesPage.DisplayActionSheet("选择转换类型", "取消", null, new string[] { "docx", "xlsx", "pptx", "1张长图", "多张图", "html", "vsdx", "epub" });
                            if (convertType == "docx")
                            {
                                ConvertFormats(item.Path, "pdf", "docx", "");
                            }
                            else if (convertType == "xlsx")
                            {
                                ConvertFormats(item.Path, "pdf", "xlsx", "");
                            }
                            else if (convertType == "pptx")
                            {
                                ConvertFormats(item.Path, "pdf", "pptx", "");
                            }
                            else if (convertType == "1张长图")
                            {
                                ConvertFormats(item.Path, "pdf", "png", "");
                            }
                            else if (convertType == "多张图")
                            {
                                ConvertFormats(item.Path, "pdf", "png", "multi");
                            }
                            else if (convertType == "html")
                            {
                                ConvertFormats(item.Path, "pdf", "html", "");
                            }
                            else if (convertType == "vsdx")
                            {
                                ConvertFormats(item.Path, "pdf", "vsdx", "");
                            }
                            else if (convertType == "epub")
                            {
                                ConvertFormats(item.Path, "pdf", "epub", "");
                            }
                            return;
                        }
                        // is 3d support?
                        if (HomePage.types["3d"].Contains(fileExt))
                        {
                            string convertType = await Shell.Current.CurrentPage.DisplayActionSheet("选择转换格式", "取消", "", new string[] { "3ds", "fbx", "dae", "amf", "rvm", "drc", "gltf", "obj", "ply", "u3d", "stl" });
                            // A dismissed sheet gives no output format.
                            if (string.IsNullOrEmpty(convertType) || convertType == "取消")
                                return;
                            // Here the input type is the file's own extension, so ConvertFormats
                            // runs no PDF check.
                            ConvertFormats(item.Path, fileExt, convertType, "");
                        }
                        else
                        {
                            // Other files can only go to PDF; the empty input type skips the PDF
                            // check.
                            bool bConfirmed = await filesPage.DisplayAlert("提示", "是否转换为pdf文档？", "转换", "取消");
                            if (bConfirmed) 
                            {
                                ConvertFormats(item.Path, "", "pdf", "");
                            }
                        }
                    }
                    else if (action == "重命名")
                    {
                        string defName = item.IsDir ? item.Name : Path.GetFileNameWithoutExtension(item.Name);
                        string newName = await Shell.Current.CurrentPage.DisplayPromptAsync("输入新名称", null, "确定", "取消", "", 128, null, defName);
                        if (newName == null || newName == "")
                            return;

                        // The old extension is kept: renaming photo.jpg to trip gives trip.jpg in
                        // the same folder.
                        string newPath = Path.Combine(Path.GetDirectoryName(item.Path), newName + Path.GetExtension(item.Name));
                        if (item.IsDir) Directory.Move(item.Path, newPath);
                        else File.Move(item.Path, newPath);
                        item.Path = newPath;
                        item.Name = Path.GetFileName(newPath);
                        // Putting the same object back at its index raises a replace notification,
                        // so the row redraws with the new name.
                        CurItems[CurItems.IndexOf(item)] = item;
                    }
                    else if (action == "分享")
                    {
                        // Hands the file to the platform share sheet through Xamarin.Essentials.
                        ShareFileRequest shareFileRequest = new ShareFileRequest();
                        shareFileRequest.Title = item.Name;
                        shareFileRequest.File = new ShareFile(item.Path);
                        await Share.RequestAsync(shareFileRequest);
                    }
                }
                else
                {
                    // In single-select mode every earlier selection is cleared before the tapped
                    // item is selected; one no longer listed (another folder or a search) is only
                    // unmarked.
                    if (filesPage.IsSingleSelected)
                    {
                        foreach (var selItem in selectedItems)
                        {
                            selItem.OpIcon = "unselected.png";
                            if (CurItems.Contains(selItem))
                                CurItems[CurItems.IndexOf(selItem)] = selItem;
                        }
                        selectedItems.Clear();
                        item.OpIcon = "selected.png";
                        selectedItems.Add(item);
                        CurItems[CurItems.IndexOf(item)] = item;
                        return;
                    }
                    // In multi-select mode the row's icon name doubles as its selected state and
                    // toggles between the two values.
                    if (item.OpIcon == "unselected.png")
                    {
                        item.OpIcon = "selected.png";
                        selectedItems.Add(item);
                    }
                    else
                    {
                        item.OpIcon = "unselected.png";
                        selectedItems.Remove(item);
                    }
                    CurItems[CurItems.IndexOf(item)] = item;
                }
            }
            catch (Exception ex) {
                Console.WriteLine(ex.ToString());
                CrossToastPopUp.Current.ShowToastError("操作失败!", Plugin.Toast.Abstractions.ToastLength.Short);
            }
        }

        /// <summary>
        /// Runs only for extensions listed in HomePage.allTypes and returns silently for other
        /// files. An inType of pdf requires a .pdf file. Users who are neither VIP nor dev are
        /// offered the store, whose FinishedEvent repeats this call once the user is VIP.
        /// </summary>
        public async void ConvertFormats(string inFile, string inType, string outType, string extArg)
        {
            var filesPage = (FilesPage)Shell.Current.CurrentPage;
            string fileExt = Path.GetExtension(inFile).ToLower().Replace(".", "");
            if (HomePage.allTypes.Contains(fileExt))
            {
                if (inType == "pdf" && fileExt != inType)
                {
                    await filesPage.DisplayAlert("提示", "请选择Pdf文件！", "确定");
                    return;
                }
                if (!User.Shared().IsVip() && !User.Shared().IsDev())
                {
                    string act = await filesPage.DisplayActionSheet("VIP用户可以转换", "取消", null, new string[]{ "升级VIP" });
                    if (act == "升级VIP")
                    {
                        var spage = new StorePage();
                        spage.FinishedEvent = () => {
                            if (User.Shared().IsVip())
                            {
                                ConvertFormats(inFile, inType, outType, extArg);
                            }
                        };
                        await filesPage.Navigation.PushModalAsync(spage);
                    }
                    return;
                }
                Utils.ShowLoading("处理中...", false);
                // The task request and upload run on a new thread, and every UI change from it
                // goes through BeginInvokeOnMainThread. The loading overlay stays up until a
                // result or an error hides it.
                new System.Threading.Thread(async () => 
                {
                    JObject retJson = await User.Shared().CreateTask(inFile, outType, extArg);
                    // Status 1 means the task was created. A statusCode of 0 needs the file
                    // uploaded first, 2 goes straight to polling, and any other value fails.
                    if ((int)retJson["status"] == 1)
                    {
                        string tid = retJson["pid"].ToString();
                        int statusCode = (int)retJson["statusCode"];
                        if (statusCode == 0)
                        {
                            // An upload result of 0 starts polling, -1 reports the file as too
                            // large, and any other value reports a failed conversion.
                            int uploadStatus = await User.Shared().UploadTaskFile(tid, inFile);
                            if (uploadStatus == 0)
                            {
                                CheckTaskResult(tid, inFile, outType);
                            }
                            else if (uploadStatus == -1)
                            {
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    await Utils.HideLoading(true);
                                    CrossToastPopUp.Current.ShowToastError("文件过大!", Plugin.Toast.Abstractions.ToastLength.Short);
                                });
                            }
                            else 
                            {
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    await Utils.HideLoading(true);
                                    CrossToastPopUp.Current.ShowToastError("转换失败!", Plugin.Toast.Abstractions.ToastLength.Short);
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
                                CrossToastPopUp.Current.ShowToastError("转换失败!", Plugin.Toast.Abstractions.ToastLength.Short);
                            });
                        }
                    }
                    else
                    {
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await Utils.HideLoading(true);
                            CrossToastPopUp.Current.ShowToastError("转换失败!", Plugin.Toast.Abstractions.ToastLength.Short);
                        });
                    }
                }).Start();
            }
        }

        /// <summary>
        /// Polls the task every 4 seconds. Status 0 downloads the result into the save root, named
        /// after the input with the output extension. Otherwise the counter rises, and the tick
        /// that finds it at 20 (the 21st, about 84 seconds in) gives up.
        /// </summary>
        void CheckTaskResult(string tid, string filePath, string outType)
        {
            Timer timer = new Timer();
            timer.Interval = 4000;
            int retryCount = 0;
            timer.Elapsed += async (object e, ElapsedEventArgs i) =>
            {
                // A tick already under way when another one stopped the timer finds it null and
                // ends.
                if (timer == null)
                    return;
                JObject retJson = await User.Shared().CheckTaskResult(tid, outType);
                if ((int)retJson["status"] == 0)
                {
                    // Checked again after the await, since a tick running alongside may have
                    // finished the task first.
                    if (timer == null)
                        return;
                    timer.Stop();
                    timer.Close();
                    timer = null;
                    string outFile = PathManager.SavePathFile(Path.GetFileNameWithoutExtension(filePath) + "." + outType);
                    await User.Shared().DownloadTaskFile(tid, outFile);
                    if (filePath.ToLower().EndsWith(".pdf") && outType == "png") 
                    {
                        string extArg = retJson["extArg"].ToString();
                        if (extArg == "multi")
                        {
                            // report.pdf with multi downloads as report.png, which is a zip. It is
                            // unpacked into a fresh report folder that replaces any older one, and
                            // then the zip is deleted.
                            string folderName = Path.ChangeExtension(outFile, null);
                            if (Directory.Exists(folderName))
                            {
                                Directory.Delete(folderName, true);
                            }
                            Directory.CreateDirectory(folderName);
                            ZipFile.ExtractToDirectory(outFile, folderName);
                            File.Delete(outFile);
                        }
                    }
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Utils.HideLoading(true);
                        CrossToastPopUp.Current.ShowToastSuccess("转换成功!", Plugin.Toast.Abstractions.ToastLength.Short);
                    });
                } else if (retryCount == 20)
                {
                    timer.Stop();
                    timer.Close();
                    timer = null;
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Utils.HideLoading(true);
                        CrossToastPopUp.Current.ShowToastError("转换失败!", Plugin.Toast.Abstractions.ToastLength.Short);
                    });
                }
                retryCount++;
            };

            timer.Start();
        }

        /// <summary>
        /// The page is captured before PopAsync, since CurrentPage changes after the pop; the
        /// selection is then handed to its SelectedEvent.
        /// </summary>
        public async void OnUse()
        {
            var filesPage = (FilesPage)Shell.Current.CurrentPage;

            await Shell.Current.CurrentPage.Navigation.PopAsync();
            filesPage.SelectedEvent?.Invoke(selectedItems);
        }

        /// <summary>
        /// Creates the folder under OrgPath and puts its row at the top whatever the sort order; a
        /// name that already exists only shows an error toast.
        /// </summary>
        async void OnNewFolder()
        {
            string name = await Shell.Current.CurrentPage.DisplayPromptAsync("输入新建文件夹名称", null, "OK", "Cancel", null, -1, null, "");
            if (name == null || name == "")
                return;
            string path = Path.Combine(OrgPath, name);
            if (Directory.Exists(path))
            {
                CrossToastPopUp.Current.ShowToastError("文件夹已存在!", Plugin.Toast.Abstractions.ToastLength.Short);
                return;
            }
            Directory.CreateDirectory(path);
            FileItem newItem = new FileItem() { Path = path, Name = name, Icon = "folder.png", IsDir = true, ModifyTime = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
            CurItems.Insert(0, newItem);
        }

        async void OnBackParentFolder()
        {
            // The parent path is the folder that holds this one; the save root itself has no parent
            // to go to.
            string newPath = Path.GetDirectoryName(OrgPath);
            if (PathManager.SavePath() == OrgPath)
            {
                return;
            }
            LoadPath(newPath);
        }

        /// <summary>
        /// Starts the file server and shows the address to open in a computer browser.
        /// </summary>
        async void OnMobilePCSend()
        {
            StartServer();
            await Shell.Current.CurrentPage.DisplayAlert("提示", "电脑浏览器输入：http://" + FileServer.GetLocalIp() + ":8080 开始互传文件", "Yes");
        }
    }
}
