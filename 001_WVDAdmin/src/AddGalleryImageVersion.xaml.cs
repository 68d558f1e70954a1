/*
 * Dialog for choosing a shared image gallery, an image in it, a version number and target
 * locations for a gallery image version, or for showing an existing version with its gallery,
 * image and version locked. The constructor fills ListItems from the cached Azure resources and
 * binds it as data context. Choosing a gallery narrows the image list to that gallery's images.
 * When a version is passed in, the Loaded handler preselects its gallery, image and regions. OK is
 * refused until a location is selected, and ReturnOk records which button closed the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Compute.Fluent.Models;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using static WVDAdmin.MainWindow;

namespace WVDAdmin
{
    /// <summary>
    /// Interaction logic for AddGalleryImageVersion.xaml
    /// </summary>
    public partial class AddGalleryImageVersion
    {
        /// <summary>
        /// Holds the lists the form binds to; each is a sorted copy taken when the dialog is
        /// created.
        /// </summary>
        public ListItemsClass ListItems = new ListItemsClass();

        /// <summary>
        /// True only when the window was closed through OK with at least one location selected.
        /// </summary>
        public bool ReturnOk;

        /// <summary>
        /// Null for a new version; otherwise the version whose settings are shown and locked.
        /// </summary>
        private CustomGalleryImageVersion ImageVersionGiven;

        public AddGalleryImageVersion(CustomGalleryImageVersion imageVersionGiven = null)
        {
            InitializeComponent();
            this.Owner = Application.Current.MainWindow;
            ImageVersionGiven = imageVersionGiven;
            CbSharedImageGallery.SelectedIndex = 0;
            // Runs the gallery handler directly so the image list is filtered once before the user
            // acts; the handler never reads its arguments, so null is passed for both.
            CbSharedImageGallery_OnSelectionChanged(null, null);
            DataContext = ListItems;
            RefreshSubscriptionsAndRgList();
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            if (LbLocations.SelectedItems.Count == 0)
            {
                MessageBox.Show("Select at least one location as target for the image.", "Warning",
                    MessageBoxButton.OK, MessageBoxImage.Exclamation);
                // Returns without closing, so the user can still pick a location.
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


        private void FrmAddGalleryImageVersion_Loaded(object sender, RoutedEventArgs e)
        {
            if (ImageVersionGiven != null)
            {
                CbSharedImageGallery.IsEnabled = false;
                // If no gallery has the given name, FirstOrDefault yields null and nothing is
                // selected.
                CbSharedImageGallery.SelectedItem =
                    ListItems.Galleries.FirstOrDefault(n => n.Name == ImageVersionGiven.GalleryName);

                TbVersion.IsEnabled = false;
                TbVersion.Text = ImageVersionGiven.GalleryImageVersion.Name;

                CbGalleryImage.IsEnabled = false;
                // Looked up after the gallery is set, in GalleryImages as it stands at that point.
                CbGalleryImage.SelectedItem =
                    ListItems.GalleryImages.FirstOrDefault(n => n.Name == ImageVersionGiven.ImageName);

                foreach (var region in ImageVersionGiven.GalleryImageVersion.PublishingProfile.TargetRegions)
                {
                    // Each target region is matched by its name against location display names;
                    // regions with no matching location are skipped.
                    var gli = ListItems.Locations.FirstOrDefault(n => n.DisplayName == region.Name);
                    if (gli != null)
                    {
                        LbLocations.SelectedItems.Add(gli);
                    }
                }
            }
        }

        private void VersionValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Rejects typed text holding any character other than a digit or dot: "1.2" passes,
            // while "1a" is blocked by setting Handled.
            var regex = new Regex("[^0-9.]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void ImageNameValidationTextBox(object sender, TextCompositionEventArgs e)
        {
            // Allows only letters, digits, dot, underscore and hyphen: "img-1" passes, while "img
            // 1" fails on the space.
            var regex = new Regex("[^A-Za-z0-9._\\-]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void NoSpace(object sender, KeyEventArgs e)
        {
            // Space is stopped at key level, apart from the text filters above.
            e.Handled = e.Key == Key.Space;
        }

        private void CbSharedImageGallery_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CbSharedImageGallery.SelectedItem != null)
            {
                var gallery = CbSharedImageGallery.SelectedItem as IGallery;
                // An image belongs to a gallery when its Id starts with the gallery Id followed by
                // "/", in any case. The slash stops a gallery "g1" from also matching images of "g10".
                ListItems.GalleryImages = WVD.AzRes.GalleryImages
                    .Where(m => m.Id.StartsWith(gallery.Id + "/", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(n => n.Name)
                    .ToList();
                // The list is replaced rather than changed in place, so bindings only pick it up
                // after this notification.
                ListItems.PropertiesChanged(nameof(ListItems.GalleryImages));
            }
        }


        public class ListItemsClass : System.ComponentModel.INotifyPropertyChanged
        {
            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name)
            {
                System.ComponentModel.PropertyChangedEventHandler handler = PropertyChanged;
                if (handler != null)
                {
                    handler(this, new System.ComponentModel.PropertyChangedEventArgs(name));
                }
            }

            /// <summary>
            /// With the default empty name, WPF bindings refresh every property of this object.
            /// </summary>
            public void PropertiesChanged(string name = "")
            {
                OnPropertyChanged(name);
            }

            public List<ILocation> Locations { get; set; } =
                MainWindow.DataContextBinding.Locations.OrderBy(n => n.DisplayName).ToList();

            public List<IGalleryImage> GalleryImages { get; set; } = WVD.AzRes.GalleryImages.OrderBy(n => n.Name).ToList();

            public List<IGallery> Galleries { get; set; } = WVD.AzRes.Galleries.OrderBy(n => n.Name).ToList();

        }
    }

}
