/*
 * Code-behind for a file list page that works either as a browser, showing the add-folder button,
 * or as a picker, showing the use button and hiding the tab bar. Each time the page appears, it
 * asks the view model to load the saved path. Leaving the page stops the view model's server, and
 * returning restarts it only if that stop call returned true. Sort, layout and search controls
 * pass their values on to the view model, which is read from BindingContext and must be a
 * FilesViewModel.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using FormatConvert_Mobile.ViewModels;

namespace FormatConvert_Mobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FilesPage : ContentPage
    {
        public bool IsSingleSelected = false;


        /// <summary>
        /// Set from StopServer's result in OnDisappearing and cleared at the end of OnAppearing, so
        /// each return to the page restarts the server at most once.
        /// </summary>
        bool bRestoreServer = false;

        public bool IsBrowser
        {
            get; set;
        }

        public Action<List<FileItem>> SelectedEvent;
        public FilesPage () : this(true)
        {
        }

        public FilesPage(bool isBrowser, bool bSingleSelected = false)
        {
            IsBrowser = isBrowser;
            IsSingleSelected = bSingleSelected;
            InitializeComponent();

            DependencyService.Get<IStatusBarPlatformSpecific>().SetStatusBarColor(Color.FromHex ("#FF1D1D1F"));

            filesListView.SelectionMode = SelectionMode.Single;

            if (!IsBrowser)
            {
                Shell.SetTabBarIsVisible(this, false);

            }

            btnAddFolder.IsVisible = isBrowser;
            btnUse.IsVisible = ! isBrowser;
        }

        public bool OnToggleSelected(View itemView)
        {
            Image btnRight = (Image)itemView.FindByName("btnRight");
            System.Console.WriteLine(btnRight.Source.ToString() );
            string str = btnRight.Source.ToString();
            // Compares the image source's string form. Only a source whose text is exactly "File:
            // selected.png" switches to unselected and returns false. Any other source, including
            // one set to "selected.png" in another form, becomes selected and returns true.
            if (str == "File: selected.png" )
            {
                btnRight.Source = "unselected.png";
                return false;
            }
            else
            {
                btnRight.Source = "selected.png";
                return true;
            }
        }

        //Start local shared files http service
        protected override void OnAppearing()
        {
            base.OnAppearing();

            var vm = (FilesViewModel)BindingContext;
            string pathSaved = PathManager.SavePath();
            vm.LoadPath(pathSaved);

            if( bRestoreServer )
            {
                vm.StartServer();
            }
            bRestoreServer = false;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            var vm = (FilesViewModel)BindingContext;
            bRestoreServer = vm.StopServer();
        }

        public void OnSelectedTabIndexChanged(Object sender, EventArgs args)
        {
            var vm = (FilesViewModel)BindingContext;
            // The cast expects the segmented controls to raise SelectedPositionChangedEventArgs,
            // and any other args type throws here.
            var selArgs = (SelectedPositionChangedEventArgs)args;

            if( sender == scSort )
            {
                vm.OnSorted((Int32)selArgs.SelectedPosition);
            }
            else if( sender == scLayout )
            {
                vm.OnLayoutType((Int32)selArgs.SelectedPosition);
            }
        }

        public void OnSearchButtonPressed(Object sender, EventArgs args)
        {
            var theSearch = (SearchBar)sender;
            var vm = (FilesViewModel)BindingContext;
            vm.OnSearch(theSearch.Text);
        }


        public void OnTextChanged(Object sender, EventArgs args)
        {
            var theSearch = (SearchBar)sender;
            var vm = (FilesViewModel)BindingContext;
            // Only a search box that has been emptied sends a query here. Other edits wait for
            // OnSearchButtonPressed.
            if (theSearch.Text == "")
            {
                vm.OnSearch(theSearch.Text);
            }
        }
    }
}
