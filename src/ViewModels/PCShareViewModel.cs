/*
 * Backs a page that shares files with a computer over the local network. It empties the share
 * folder and starts a file server on it at port 8080 of the device's local IP. The server's add
 * and remove events are mirrored into FileItems. Tapping an item previews all shared files,
 * deleting removes both the file and its entry, and finishing pops the page and hands the list to
 * the page's SelectedEvent.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Xamarin.Forms;
using FormatConvert_Mobile.Views;
using Newtonsoft.Json.Linq;

namespace FormatConvert_Mobile.ViewModels
{
    public class PCShareViewModel : BaseViewModel
    {
        ObservableCollection<FileItem> fileItems;

        string tipMsg = "";
        public string TipMsg 
        {
            get => tipMsg;
            set => SetProperty(ref tipMsg, value);
        }

        public Command FinishedCommand { get; }

        public Command<FileItem> ItemClickedCommand { get; }

        public Command<FileItem> ItemDeleteCommand { get; }
        

        public ObservableCollection<FileItem> FileItems
        {
            get => fileItems;
            set => SetProperty(ref fileItems, value);
        }

        public double BorderWidth
        {
            get => Device.RuntimePlatform == "iOS" ? 1 : 6;
        }

        public double BorderRadius
        {
            get => Device.RuntimePlatform == "iOS" ? 8 : 20;
        }

        public PCShareViewModel()
        {
            // 清空
            Directory.Delete(PathManager.SharePath(), true);

            FileItems = new ObservableCollection<FileItem>();
            FinishedCommand = new Command(OnFinished);
            ItemDeleteCommand = new Command<FileItem>(OnDelete);
            // 开启本地Server
            FileServer.StartServer(PathManager.SharePath());
            string ip = FileServer.GetLocalIp();
            TipMsg = "电脑浏览器输入：http://" + ip + ":8080 开始互传文件";
            Shell.Current.CurrentPage.DisplayAlert("提示", "电脑浏览器输入：http://" + ip + ":8080 开始互传文件", "Yes");
            // 监听
            FileServer.FileItemAddedDelegate += (FileItem fi, string path) =>
            {
                // Each added file joins the list, so several uploads are all listed.
                FileItems.Add(fi);
            };

            ItemClickedCommand = new Command<FileItem>(async (FileItem fi)=> {
                var extService = DependencyService.Get<IExtService>();
                var imageArray = new List<string>();
                foreach (FileItem m in fileItems)
                {
                        imageArray.Add(ThumbManager.PreviewForImage(m.Path, true));
                }
                extService.PreviewImages(imageArray.ToArray(), fileItems.IndexOf(fi));
            });

            FileServer.FileItemRemovedDelegate += (string fullPath, string path) =>
            {
                // Removal matches each item's Path against the server's full path. If nothing
                // matches, fiDel stays null and Remove finds nothing to take out.
                FileItem fiDel = null;
                foreach(FileItem fi in fileItems)
                {
                    if(fi.Path == fullPath)
                    {
                        fiDel = fi;
                        break;
                    }
                }
                fileItems.Remove(fiDel);
            };
        }

        public async void OnFinished()
        {
            Console.WriteLine("OnFinished");
            // The page is captured before PopAsync, because after the pop CurrentPage is no longer
            // this page. The list is then passed to its SelectedEvent, if one is set.
            var pcSharePage = (PCSharePage)Shell.Current.CurrentPage;
            await Shell.Current.CurrentPage.Navigation.PopAsync();
            if (pcSharePage.SelectedEvent != null)
            {
                pcSharePage.SelectedEvent(fileItems.ToList());
            }
        }

        public void OnDelete(FileItem fi)
        {
            // The file is deleted from disk only when it exists, but the entry always leaves the
            // list.
            if (File.Exists(fi.Path))
            {
                File.Delete(fi.Path);
            }
            fileItems.Remove(fi);
        }
    }
}
