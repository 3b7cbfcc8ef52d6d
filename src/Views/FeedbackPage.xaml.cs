namespace FormatConvert_Mobile.Views {
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    
    
    [global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class FeedbackPage : global::Xamarin.Forms.ContentPage {
        
        public FeedbackPage() {
            this.InitializeComponent();
        }

        /// <summary>
        /// Returns the editor's text, which can be null before any input; the Editor caps it at 512
        /// characters.
        /// </summary>
        public string GetMsg()
        {
            return txtEditor.Text;
        }
    }
}
