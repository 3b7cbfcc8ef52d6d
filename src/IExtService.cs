/*
 * Holds a media file record and a base service class whose virtual members either do nothing or
 * return defaults: an empty MediaFile, an empty list, empty strings or a fresh GUID. Platform code
 * can override the members it supports, and any member left alone gives these defaults.
 */
using System;
namespace FormatConvert_Mobile
{
    public class MediaFile
    {
        public string FileName { get; set; }
        public string PreviewPath { get; set; }
        public string Path { get; set; }
        public string Thumb { get; set; }
		public MediaFileType Type { get; set; }
    }
	public class IExtService
	{
		/// <summary>
		/// Public field that the base class never sets or calls, and SetPayCallback here does
		/// nothing.
		/// </summary>
		public Action<string> PayCallback;

        public virtual async System.Threading.Tasks.Task<MediaFile> ImageFromAlbum(bool bOrg)
		{
            // The source is completed before the await, so the task finishes at once with a
            // MediaFile whose properties are all null or default.
            System.Threading.Tasks.TaskCompletionSource<MediaFile> tks = new System.Threading.Tasks.TaskCompletionSource<MediaFile>();
            tks?.TrySetResult(new MediaFile());
            return await tks.Task;
		}

        public virtual async System.Threading.Tasks.Task<System.Collections.Generic.IList<MediaFile>> ImagesFromAlbum(bool bOrg)
        {
            System.Threading.Tasks.TaskCompletionSource<System.Collections.Generic.IList<MediaFile>> tks = new System.Threading.Tasks.TaskCompletionSource<System.Collections.Generic.IList<MediaFile>>();
            // Callers get an empty collection rather than null, so they can iterate the result
            // without checking.
            System.Collections.ObjectModel.ObservableCollection<MediaFile> mediaFiles =  new System.Collections.ObjectModel.ObservableCollection<MediaFile>();
            tks?.TrySetResult(mediaFiles);
            return await tks.Task;
        }

		public virtual void PreviewImages(string[] images, int startIndex)
		{
		}
		public virtual void PreviewImages(string[] images, int startIndex, int moreOrSave)
		{
		}
		public virtual string HtmlPath()
		{
            return "";
		}

		public virtual async System.Threading.Tasks.Task<string> GetDeviceUuid() 
		{
            // A new GUID is generated on every call, so two calls return different values.
            return Guid.NewGuid().ToString();
		}

		public virtual void SetPayCallback()
		{
		}
		public virtual void Pay(string proId)
		{
		}
		public virtual void RestorePayments()
		{
		}
		public virtual void OnUserLogined()
		{
		}
        public virtual async System.Threading.Tasks.Task<string> GetPasteboard()
        {
            return "";
        }
        public virtual void OpenAppStore(string appId)
		{
		}
		public virtual void ScoreApp(string appId)
		{
		}
		public virtual void OpenUrl(string url)
		{
		}
		public virtual void PayByAli(string tradeNo, Action<string> callback)
		{
		}
		public virtual void PayByWx(string prepayId, string nonceStr, string timeStamp, string paySign, Action<string> callback)
		{
		}

        public virtual void ResizeImage(string inPath, string outPath, int width, int height, bool bAspect)
        {
        }
	}
}
