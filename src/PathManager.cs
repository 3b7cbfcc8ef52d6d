/*
 * Builds absolute paths for the app's storage areas. Temporary files go straight into the platform
 * cache directory. Saved, shared, thumbnail, preview and user files go into subfolders of the app
 * data directory, each created on request so callers can write to the returned path at once. The
 * PathFile helpers join a file name onto a folder, and RelativePath strips the app data prefix.
 */
using System;
using System.IO;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace FormatConvert_Mobile
{
    public static class PathManager
    {
        public static string WebPath()
        {
            // The web content path comes from whatever IExtService implementation is registered
            // with DependencyService.
            var ext = DependencyService.Get<IExtService>();
            return ext.HtmlPath();
        }

        public static string TempPath()
        {
           // Unlike the other areas, no subfolder is made here; files sit directly in the cache
           // directory.
           return FileSystem.CacheDirectory;
        }

        public static string TempPathFile(string fileName)
        {
            string tempPath = TempPath();
            return Path.Combine(tempPath, fileName);
        }

        public static string SavePath()
        {
            string strDir = FileSystem.AppDataDirectory;
            strDir = Path.Combine(strDir, "save");
            // Only this area catches creation errors: the failure is logged and the path is still
            // returned, so a later write there throws instead.
            try{
                if (!Directory.Exists(strDir))
                    Directory.CreateDirectory(strDir);
            }
            catch (Exception e){
                Console.WriteLine(e.ToString());
            }
            return strDir;
        }

        public static string SavePathFile(string fileName)
        {
            string tempPath = SavePath();
            return Path.Combine(tempPath, fileName);
        }
        public static string SharePath()
        {
            string strDir = FileSystem.AppDataDirectory;
            // The areas from here on use the same create-if-missing step without a catch, so an IO
            // error reaches the caller.
            strDir = Path.Combine(strDir, ".share");
            if (!Directory.Exists(strDir))
                Directory.CreateDirectory(strDir);
            return strDir;
        }

        public static string SharePathFile(string fileName)
        {
            string tempPath = SharePath();
            return Path.Combine(tempPath, fileName);
        }

        public static string ThumbPath()
        {
            string strDir = FileSystem.AppDataDirectory;
            strDir = Path.Combine(strDir, ".thumb");
            if (!Directory.Exists(strDir))
                Directory.CreateDirectory(strDir);
            return strDir;
        }

        public static string ThumbPathFile(string fileName)
        {
            string ThumbPath = PathManager.ThumbPath();
            return Path.Combine(ThumbPath, fileName);
        }

        public static string PreviewPath()
        {
            string strDir = FileSystem.AppDataDirectory;
            strDir = Path.Combine(strDir, ".preview");
            if (!Directory.Exists(strDir))
                Directory.CreateDirectory(strDir);
            return strDir;
        }

        public static string PreviewPathFile(string fileName)
        {
            string PreviewPath = PathManager.PreviewPath();
            return Path.Combine(PreviewPath, fileName);
        }

        public static string RelativePath(string filePath)
        {
            // Every occurrence of the app data prefix is removed, so <appdata>/save/a.pdf becomes
            // /save/a.pdf; a path outside app data comes back unchanged.
            return filePath.Replace(FileSystem.AppDataDirectory, "");
        }

        public static string UserPath()
        {
            string strDir = FileSystem.AppDataDirectory;
            strDir = Path.Combine(strDir, ".user");
            if (!Directory.Exists(strDir))
                Directory.CreateDirectory(strDir);
            return strDir;
        }

        public static string UserPathFile(string fileName)
        {
            string UserPath = PathManager.UserPath();
            return Path.Combine(UserPath, fileName);
        }
    }
}
