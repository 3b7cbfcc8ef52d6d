namespace FormatConvert_Mobile.Views {
    
    
    [global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class PCSharePage : global::Xamarin.Forms.ContentPage {
        
        public System.Action<System.Collections.Generic.List<FormatConvert_Mobile.ViewModels.FileItem>> SelectedEvent;
        
        public PCSharePage() {
            // Builds the XAML tree and its view model binding context.
            this.InitializeComponent();
        }

        protected override void OnDisappearing() {
            base.OnDisappearing();
            // This also runs when another page is pushed over this one, so the file server stops
            // then as well.
            FileServer.StopServer();
        }
    }
}
