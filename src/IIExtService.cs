/*
 * Declares the platform services the shared code calls: picking one or several album images,
 * previewing images from a start index, device id and pasteboard text, in-app payment and restore,
 * opening URLs or app store pages, and resizing an image file to a given size.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FormatConvert_Mobile
{
    public interface IIExtService
    {
        Task<MediaFile> ImageFromAlbum(bool bOrg);

        Task<IList<MediaFile>> ImagesFromAlbum(bool bOrg);

        void PreviewImages(string[] images, int startIndex);
        void PreviewImages(string[] images, int startIndex, int moreOrSave);

        string HtmlPath();
        Task<String> GetDeviceUuid();
        void SetPayCallback();
        void Pay(string proId);
        void RestorePayments();

        void OnUserLogined();
        Task<String> GetPasteboard();

        void OpenAppStore(string appId);

        void ScoreApp(string appId);

        void OpenUrl(string url);
        /// <summary>
        /// Both of these report their result as a string passed to the callback.
        /// </summary>
        void PayByAli(string tradeNo, Action<string> callback);
        void PayByWx(string prepayId, string nonceStr, string timeStamp, string paySign, Action<string> callback);

        void ResizeImage(string inPath, string outPath, int width, int height, bool bAspect);
    }

    public enum MediaFileType {
        Image,
        Video
    }
}
