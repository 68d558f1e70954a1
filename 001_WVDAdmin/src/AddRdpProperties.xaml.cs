/*
 * A WPF dialog where the user picks target locations, a shared image gallery, an image and a
 * version. Its nested ListItemsClass takes sorted snapshots of locations, galleries and images for
 * data binding, and choosing a gallery narrows the image list to that gallery. Text boxes filter
 * each keystroke. OK insists on at least one location and sets ReturnOk before closing. When an
 * existing image version is held, the load handler locks and prefills the gallery, image and
 * version fields.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Compute.Fluent.Models;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Key = System.Windows.Input.Key;

namespace WVDAdmin
{
    public partial class AddRdpProperties
    {

        /// <summary>
        /// Binding source for the dialog's lists. The property setters raise no change
        /// notification, so code that replaces a list must call PropertiesChanged with that
        /// property's name.
        /// </summary>
        public class ListItemsClass : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;

            protected void OnPropertyChanged(string name)
            {
                PropertyChangedEventHandler handler = PropertyChanged;
                handler?.Invoke(this, new PropertyChangedEventArgs(name));
            }

            /// <summary>
            /// The default empty name tells WPF bindings that every property may have changed.
            /// </summary>
            public void PropertiesChanged(string name = "")
            {
                OnPropertyChanged(name);
            }

            /// <summary>
            /// Initializers run when the instance is created, so each list is a sorted copy of the
            /// shared data at that moment and does not track later changes.
            /// </summary>
            public List<ILocation> Locations { get; set; } = MainWindow.DataContextBinding.Locations.OrderBy(n => n.DisplayName).ToList();
            public List<IGalleryImage> GalleryImages { get; set; } = WVD.AzRes.GalleryImages.OrderBy(n => n.Name).ToList();
            public List<IGallery> Galleries { get; set; } = WVD.AzRes.Galleries.OrderBy(n => n.Name).ToList();
        }

        public bool ReturnOk = false;
        private readonly CustomGalleryImageVersion ImageVersionGiven;
        /// <summary>
        /// Created by a field initializer, which runs before the constructor body and therefore
        /// before InitializeComponent.
        /// </summary>
        public ListItemsClass ListItems = new ListItemsClass();

        /// <summary>
        /// The properties argument is not read here.
        /// </summary>
        public AddRdpProperties(string properties)
        {
            InitializeComponent();
            Owner = Application.Current.MainWindow;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            // With no location selected, the warning is shown and the dialog stays open with
            // ReturnOk unchanged.
            if (LbLocations.SelectedItems.Count == 0)
            {
                MessageBox.Show("Select at least one location as target for the image.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            ReturnOk = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            ReturnOk = false;
            Close();
        }

        private void FrmAddRdpProperties_Loaded(object sender, RoutedEventArgs e)
        {
            // Gallery, image and version are disabled so the given version's identity cannot be
            // changed. Only the location list stays editable.
            if (ImageVersionGiven != null)
            {
                CbSharedImageGallery.IsEnabled = false;
                CbSharedImageGallery.SelectedItem = ListItems.Galleries.FirstOrDefault(n => n.Name == ImageVersionGiven.GalleryName);
                TbVersion.IsEnabled = false;
                TbVersion.Text = ImageVersionGiven.GalleryImageVersion.Name;
                CbGalleryImage.IsEnabled = false;
                CbGalleryImage.SelectedItem = ListItems.GalleryImages.FirstOrDefault(n => n.Name == ImageVersionGiven.ImageName);
                foreach (var region in ImageVersionGiven.GalleryImageVersion.PublishingProfile.TargetRegions)
                {
                    // Regions are matched to locations by display name. A region with no matching
                    // location is skipped rather than added.
                    var location = ListItems.Locations.FirstOrDefault(n => n.DisplayName == region.Name);
                    if (location != null) LbLocations.SelectedItems.Add(location);
                }
            }
        }

        private void VersionValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Bound as a text input filter: marking the event handled drops the typed text, so
            // "1.0.2" passes but "v" does not.
            var regex = new System.Text.RegularExpressions.Regex("[^0-9.]+"); //regex that matches disallowed text
            e.Handled = regex.IsMatch(e.Text);
        }

        private void ImageNameValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Allows letters, digits, dot, underscore and hyphen; a typed "a_b-1" passes, "a b" or
            // "a/b" does not.
            var regex = new System.Text.RegularExpressions.Regex("[^A-Za-z0-9._\\-]+"); //regex that matches disallowed text
            e.Handled = regex.IsMatch(e.Text);
        }

        private void NoSpace(object sender, KeyEventArgs e)
        {
            // Works on key presses rather than text input, so the Space key is blocked even though
            // the character filters only see text input events.
            e.Handled = e.Key == Key.Space;
        }

        private void CbSharedImageGallery_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CbSharedImageGallery.SelectedItem != null)
            {
                var item = CbSharedImageGallery.SelectedItem as IGallery;
                // An image belongs to the gallery when its resource Id starts with the gallery Id and
                // a slash, in any case, such as ".../galleries/g1/images/img" under ".../galleries/g1".
                ListItems.GalleryImages = WVD.AzRes.GalleryImages.Where(m => m.Id.StartsWith(item.Id + "/", StringComparison.OrdinalIgnoreCase)).OrderBy(n => n.Name).ToList();
                // Required because the setter raises no notification; without this call the bound
                // image list would keep showing images from every gallery.
                ListItems.PropertiesChanged("GalleryImages");
            }
        }
    }
}
