/*
 * Toast display contract with one custom-colored toast and plain, error, warning and success
 * variants, each shown short unless a length is given.
 */
namespace Plugin.Toast.Abstractions
{
    public interface IToastPopUp
    {
        void ShowCustomToast(string message, string bgColor, string txtColor, ToastLength toastLength = ToastLength.Short);
        void ShowToastMessage(string message, ToastLength toastLength = ToastLength.Short);
        void ShowToastError(string message, ToastLength toastLength = ToastLength.Short);
        void ShowToastWarning(string message, ToastLength toastLength = ToastLength.Short);
        void ShowToastSuccess(string message, ToastLength toastLength = ToastLength.Short);
    }
}
