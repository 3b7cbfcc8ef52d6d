/*
 * Picks the image shown for a file. Pictures get a cached PNG made through the platform
 * IExtService and named by an MD5 of the file's path relative to app data, so the same file always
 * maps to the same cache entry. Other documents map to an icon file name by extension, with
 * file.png as the fallback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xamarin.Forms;

namespace FormatConvert_Mobile
{
    public static class ThumbManager
    {
        /// <summary>
        /// Maps each icon file name to the lower-case extensions it stands for; ThumbForFile
        /// matches these against a lower-cased extension.
        /// </summary>
        public static Dictionary<string,IEnumerable<string>> iconTypes = new Dictionary<string, IEnumerable<string>>()
        {
            {"pdf.png",new []{".pdf"}},
            {"word.png",new []{ ".docx", ".doc" }},
            {"excel.png",new []{ ".xlsx", ".xls" }},
            {"ppt.png",new []{".ppt",".pptx"}},
            {"visio.png",new []{ ".vsdx",".vdx",".vsx",".vsd",".vtx",".vssx",".vstx",".vsdm",
                ".vssm",".vstm",".vdw",".vss",".vst"}},
            {"html.png",new []{ ".html",".mht",".mhtml",".xhtml"}},
            {"epub.png",new []{".epub"}},
            {"cad.png",new []{".dwg",".dxf",".dwt",".dwf",".dwfx"}}
        };

        public static string ThumbForFile(string filePath)
        {
            // Lower-casing the relative path makes both the extension match and the cache name
            // ignore case, so Photos/A.JPG and photos/a.jpg share one thumbnail.
            string relPath = PathManager.RelativePath(filePath).ToLower();
            string ext = Path.GetExtension(relPath);
            try{
                if (new List<string> { ".png", ".jpg" }.Contains(ext)) {
                    string pngName = md5(relPath) + ".png";
                    string pngPath = PathManager.ThumbPathFile(pngName);
                    if (!File.Exists(pngPath)){
                        Console.WriteLine("GenerateThumb begin : " + relPath);
                        var extService = DependencyService.Get<IExtService>();
                        // Generated only when missing, at 180 by 180; an existing thumbnail is
                        // reused even if the source has since changed.
                        extService.ResizeImage(filePath, pngPath, 180, 180, true);
                    }
                    return pngPath;
                }

                //返回对应文件类型的图标
                foreach (string key in iconTypes.Keys){
                    if (iconTypes[key].Contains(ext)) return key;
                }
            }
            catch (Exception){
                Console.WriteLine("GenerateThumb error!");
                return "file.png";
            }
            return "file.png";
        }


        public static bool isImage(string filePath)
        {
            // Upper-cased with the dot removed, so .tiff becomes TIFF; a file without an extension
            // yields an empty string and counts as no image.
            string fileExtension = Path.GetExtension(filePath).ToUpper().Replace(".", "");
            if (ImageTypesReadingSupport().Contains(fileExtension))
                return true;
            return false;


        }

        /// <summary>
        /// Returns the image reading supported types
        /// </summary>
        /// <returns>the image reading supported types</returns>
        public static List<string> ImageTypesReadingSupport()
        {
            if (Device.RuntimePlatform == "Android")
                return new List<string>() { "JPG", "PNG", "BMP", "JPEG", "GIF", "ICO", "WBMP", "WEBP", "TIF", "TIFF" };
            if (Device.RuntimePlatform == "iOS")
                return new List<string>() { "JPG", "PNG", "BMP", "JPEG", "GIF", "TIF", "TIFF", "ICO", "CUR", "XBM" };
            return new List<string>() { "JPG", "PNG", "BMP", "JPEG", "GIF" };
        }

        public static string md5(string str)
        {
            MD5 md5 = MD5.Create();
            UTF8Encoding utf8 = new UTF8Encoding();
            byte[] data = utf8.GetBytes(str);
            // BitConverter gives upper-case hex pairs joined by hyphens, 47 characters for the 16
            // hash bytes, unlike the lower-case form from GetMD5FromFile.
            return BitConverter.ToString(md5.ComputeHash(data));
        }

        public static string PreviewForImage(string filePath, bool bConvert = true)
        {
            var ext = Path.GetExtension(filePath).ToUpper().Replace(".", "");
            var supportTypes = new List<string>()
            { "JPG", "JPEG", "PNG", "GIF" };
            if (Device.RuntimePlatform == "Android")
                supportTypes = new List<string>()
                { "JPG", "JPEG", "PNG", "GIF", "WEBP" };

            // Formats the platform can show directly come back unchanged; Android adds WEBP to the
            // list.
            if (supportTypes.Contains(ext)) return filePath;

            var pngName = md5(PathManager.RelativePath(filePath).ToLower()) + ".png";
            var pngPath = PathManager.PreviewPathFile(pngName);
            // With bConvert false the preview path is returned without being created, so the file
            // may not exist yet.
            if (!File.Exists(pngPath) & bConvert) {
                var extService = DependencyService.Get<IExtService>();
                extService.ResizeImage(filePath, pngPath, 1024, 1024, true);

            }
            return pngPath;
        }
    }
}
