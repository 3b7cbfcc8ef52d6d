/*
 * Lets the user choose a destination folder under the save root and moves one file or folder
 * there. SetPath records the item and opens its parent. EnterPath lists the subfolders and adds a
 * parent entry except at the root, and taps navigate through them. OnMoveFile moves the item into
 * the current folder, asks before replacing an entry of the same name, and then closes the page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Plugin.Toast;
using Xamarin.Forms;

namespace FormatConvert_Mobile.ViewModels
{
    public class FoldersViewModel : BaseViewModel
    {
        /// <summary>
        /// Full path of the item being moved, set by SetPath.
        /// </summary>
        string opFile;

        private string title;
        private ObservableCollection<string> folders;
        public new string Title
        {
            get => title;
            set => SetProperty(ref title, value);
        }
        public ObservableCollection<string> Folders
        { 
            get => folders; 
            set => SetProperty(ref folders, value); 
        }
        public Command<string> ItemTapped { get; }
        public Command MoveFileCommand { get; }

        public FoldersViewModel()
        {
            ItemTapped = new Command<string>(OnItemSelected);
            MoveFileCommand = new Command(OnMoveFile);
            Title = "选择文件夹";
        }

        public void SetPath(string path)
        {
            opFile = path;
            EnterPath(Path.GetDirectoryName(path));
        }

        string rootPath;
        protected void EnterPath(string path)
        {
            rootPath = path;
            string p = rootPath.Replace(PathManager.SavePath(), "");
            Title = (p == "") ? "选择文件夹" : p;

            List<string> dirs = new List<string>();
            // The moved item is left out of the list when it is a folder, so it is not offered as
            // its own destination.
            foreach (string dir in Directory.GetDirectories(rootPath))
            {
                if (dir == opFile) continue;
                dirs.Add(Path.GetFileName(dir));
            }
            // The parent entry is a fixed label that OnItemSelected matches by its text.
            if (PathManager.SavePath() != rootPath)
                dirs.Insert(0, "返回上级目录(../)");

            Folders = new ObservableCollection<string>(dirs);
        }

        async void OnItemSelected(string item)
        {
            if (item == null)
                return;
            if (item == "返回上级目录(../)") 
            {
                string path = Path.GetDirectoryName(rootPath);
                EnterPath(path);
                return;
            }
            string newPath = Path.Combine(rootPath, item);
            EnterPath(newPath);
        }

        // Now moving file(not need copy and delete)
        async void OnMoveFile()
        {
            // The destination keeps the item's name; choosing its current folder gives the same
            // path and leaves the page open with nothing changed.
            string newPath = Path.Combine(rootPath, Path.GetFileName(opFile));
            if (newPath == opFile) 
            {
                return;
            }
            bool bSucceeded = true;
            // A move that fails, such as onto a folder of the file's name, is reported and the
            // page closes.
            try
            {
                if (File.Exists(opFile))
                {
                    if (File.Exists(newPath)) 
                    {
                        // Declining the overwrite leaves bSucceeded false, so the page closes with
                        // no toast.
                        bool rst = await Shell.Current.CurrentPage.DisplayAlert("提示", "新目录已存在同名文件，是否覆盖？", "覆盖", "取消");
                        if (rst)
                        {
                            File.Delete(newPath);
                            File.Move(opFile, newPath);
                        }
                        bSucceeded = rst;
                    }
                    else
                    {
                        File.Move(opFile, newPath);
                    }
                } 
                else if (Directory.Exists(newPath))
                {
                    bool rst = await Shell.Current.CurrentPage.DisplayAlert("提示", "新目录已存在同名文件夹，是否覆盖？", "覆盖", "取消");
                    if (rst)
                    {
                        Directory.Delete(newPath, true);
                        Directory.Move(opFile, newPath);
                    }
                    bSucceeded = rst;
                } else 
                {
                    Directory.Move(opFile, newPath);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                CrossToastPopUp.Current.ShowToastError("移动失败", Plugin.Toast.Abstractions.ToastLength.Short);
                bSucceeded = false;
            }
            await Shell.Current.CurrentPage.Navigation.PopAsync();
            if (bSucceeded)
            {
                CrossToastPopUp.Current.ShowToastSuccess("移动成功", Plugin.Toast.Abstractions.ToastLength.Short);
            }
        }
    }
}
