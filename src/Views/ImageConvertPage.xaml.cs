/*
 * Code-behind for a page listing media files to convert: the constructor copies the given files
 * into an observable collection, appends an "add image" tile and hands the list to the view model
 * taken from the XAML binding context.
 */
using FormatConvert_Mobile.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace FormatConvert_Mobile.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ImageConvertPage : ContentPage
    {
        public ImageConvertPage(IList<MediaFile> mediaFiles)
        {
            InitializeComponent();
            DependencyService.Get<IStatusBarPlatformSpecific>().SetStatusBarColor(Color.FromHex("#FF1D1D1F"));
            // The cast relies on the BindingContext that InitializeComponent sets from XAML, so it
            // must follow that call.
            var vm = (ImageConvertViewModel)BindingContext;
            vm.PropertyChanged += OnPropertyChanged;
            // Copying into a new collection keeps the caller's list unchanged by the Add below.
            var list = new ObservableCollection<MediaFile>(mediaFiles);
            var newitem = new MediaFile
            {
                FileName = "添加图片",
                Path = "[*]",
                Thumb = "add.png",
                Type = MediaFileType.Image,
                PreviewPath =""
            };
            // Added last, so the tile sits after all real files.
            list.Add(newitem);
            vm.MediaFiles = list;
        }

        private void OnCollectionViewSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Logs each view-model property name as it changes.
            Console.WriteLine(e.PropertyName);
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            var vm = (ImageConvertViewModel)BindingContext;
            vm.OnAppearing();
        }
    }
}
