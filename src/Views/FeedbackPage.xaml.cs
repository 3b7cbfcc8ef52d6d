/*
 * Hosts a page built from compiled XAML and exposes the text typed into its editor.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FormatConvert_Mobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FeedbackPage : ContentPage
    {
        public FeedbackPage()
        {
            // Assigns txtEditor from the XAML, so GetMsg depends on this call having run.
            InitializeComponent();
        }

        public string GetMsg()
        {
            return txtEditor.Text;
        }
    }
}
