/*
 * A Xamarin.Forms page that loads its XAML and stops the shared FileServer whenever the page
 * leaves the screen.
 */
using System;
using System.Collections.Generic;
using FormatConvert_Mobile.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FormatConvert_Mobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PCSharePage : ContentPage
    {
        public Action<List<FileItem>> SelectedEvent;

        public PCSharePage()
        {
            InitializeComponent();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // Runs after the base handler, so any navigation away from this page ends the server.
            FileServer.StopServer();
        }
    }
}
