/*
 * Keeps the paths of up to three pictures picked from the album through the platform's
 * IExtService. On submit it reads the message from the FeedbackPage on screen, uploads each chosen
 * picture through the shared User, and then sends the message with the addresses those uploads
 * returned. Each upload answer is a JSON object, and only status 1 brings a url. Any other status
 * drops that picture but does not stop the submit. An exception from an upload, from the parsing
 * or from Suggest ends in an error toast, and the page stays open.
 */
using System;
using System.Collections.Generic;
using FormatConvert_Mobile.Views;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.Toast;
using Plugin.Toast.Abstractions;
using Xamarin.Forms;

namespace FormatConvert_Mobile.ViewModels
{
    /// <summary>
    /// Feedback page: a message and up to three screenshots from the album. The screenshots are
    /// uploaded first, then the message goes out with their addresses.
    /// </summary>
    public class FeedbackViewModel : BaseViewModel
    {
        /// <summary>
        /// Album paths, null until a picture is picked for the slot; OnSubmit skips the null ones.
        /// </summary>
        string image1;
        string image2;
        string image3;
        public string Image1
        {
            get => image1;
            set => SetProperty(ref image1, value);
        }
        public string Image2
        {
            get => image2;
            set => SetProperty(ref image2, value);
        }
        public string Image3
        {
            get => image3;
            set => SetProperty(ref image3, value);
        }
        public Command<string> ImageCommand { get; }
        public Command SubmitCommand { get; }

        public FeedbackViewModel()
        {
            Title = "问题/建议";
            ImageCommand = new Command<string>(OnImage);
            SubmitCommand = new Command(OnSubmit);
        }

        /// <summary>
        /// The parameter is the slot, "1" to "3"; a cancelled pick leaves the slot as it was.
        /// </summary>
        async void OnImage(string slot)
        {
            MediaFile mf = await DependencyService.Get<IExtService>().ImageFromAlbum(false);
            if (mf == null || string.IsNullOrEmpty(mf.Path))
                return;
            if (slot == "1")
                Image1 = mf.Path;
            else if (slot == "2")
                Image2 = mf.Path;
            else if (slot == "3")
                Image3 = mf.Path;
        }

        async void OnSubmit()
        {
            // The cast assumes SubmitCommand runs while a FeedbackPage is the shell's current
            // page.
            var page = (FeedbackPage)Shell.Current.CurrentPage;
            string msg = page.GetMsg();
            // An empty or whitespace-only message stops here, before the loading indicator is
            // shown and before any upload.
            if (string.IsNullOrWhiteSpace(msg))
            {
                CrossToastPopUp.Current.ShowToastWarning("请输入问题或建议!", ToastLength.Short);
                return;
            }
            Utils.ShowLoading("提交中...");
            try
            {
                var imgs = new List<string>();
                // Slot order is kept and failed uploads leave gaps out. With Image1 and Image3 set
                // and both uploads answering status 1, imgs holds the url of Image1 and then the
                // url of Image3. If the Image1 upload answered 0, imgs holds only the url of
                // Image3.
                foreach (string img in new[] { Image1, Image2, Image3 })
                {
                    if (img == null)
                        continue;
                    var ret = (JObject)JsonConvert.DeserializeObject(await User.Shared().UploadFile(img));
                    if ((int)ret["status"] == 1)
                        imgs.Add((string)ret["url"]);
                }
                await User.Shared().Suggest(msg, imgs);
                // Loading is hidden before the toast on both the success and the failure path, so
                // the toast is not shown under the indicator.
                await Utils.HideLoading();
                CrossToastPopUp.Current.ShowToastSuccess("提交成功!", ToastLength.Short);
                await page.Navigation.PopAsync();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                await Utils.HideLoading();
                CrossToastPopUp.Current.ShowToastError("提交失败!", ToastLength.Short);
            }
        }
    }
}
