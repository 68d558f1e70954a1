/*
 * Code-behind handlers for the main window's session and session-host grids and two settings
 * dialogs. Check and uncheck handlers set IsChecked on the V2 collections (Wvd2) or on the classic
 * host pools under WVD.RdsTenants, then rebind the grid so the new states show. Text-filter
 * handlers install a predicate on each grid's default collection view. The remaining handlers
 * toggle the top row, copy a health-check text or a single cell to the clipboard, and store dialog
 * results in DataContextBinding.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Compute.Fluent.Models;
using Microsoft.Azure.Management.Fluent;
using Microsoft.Azure.Management.Network.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Microsoft.Azure.Management.Storage.Fluent;
using static WVDAdmin.WVD;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace WVDAdmin
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        void UnCheckAllUserSessionsV2(object sender, object e)
        {
            // All is used only to visit every session; the lambda returns true so the walk never
            // stops early. This clears every session, including rows hidden by a filter.
            Wvd2.UserSessions.All(c =>
            {
                c.IsChecked = false;
                return true;
            });

            // Setting the source to null and back makes the grid rebuild its rows, so it reads the
            // changed IsChecked values.
            DgSessionsV2.ItemsSource = null;
            DgSessionsV2.ItemsSource = Wvd2.UserSessions;
        }

        void CheckAllUserSessionsV2(object sender, object e)
        {
            // The default view applies the current filter, so only visible rows are checked. For
            // example, if a filter shows 2 of 5 sessions, only those 2 are checked, while
            // unchecking clears all 5.
            foreach (var item in System.Windows.Data.CollectionViewSource.GetDefaultView(DgSessionsV2.ItemsSource))
            {
                ((WVD.V2.UserSession)item).IsChecked = true;
            }

            DgSessionsV2.ItemsSource = null;
            DgSessionsV2.ItemsSource = Wvd2.UserSessions;
        }

        void UnCheckAllSessionHostsV2(object sender, object e)
        {
            // Clears every host in Wvd2.SessionHosts, not only the ones in the selected pool or
            // the filtered ones.
            Wvd2.SessionHosts.All(c =>
            {
                c.IsChecked = false;
                return true;
            });

            DgHostsV2.ItemsSource = null;
            // Shows only hosts whose Id starts with the pool text plus "/", ignoring case; the
            // slash keeps pool "p1" from matching "p10/h". ToList makes a new list, so the grid
            // gets a new default view without the text filter.
            DgHostsV2.ItemsSource = Wvd2.SessionHosts.Where((n => n.Id.StartsWith(TbHostHostPoolV2.Text + "/", StringComparison.CurrentCultureIgnoreCase))).ToList();
        }

        void CheckAllSessionHostsV2(object sender, object e)
        {
            // Walks the filtered view, so only hosts visible in the grid are checked.
            foreach (var item in System.Windows.Data.CollectionViewSource.GetDefaultView(DgHostsV2.ItemsSource))
            {
                ((WVD.V2.SessionHost)item).IsChecked = true;
            }

            DgHostsV2.ItemsSource = null;
            DgHostsV2.ItemsSource = Wvd2.SessionHosts.Where((n => n.Id.StartsWith(TbHostHostPoolV2.Text + "/", StringComparison.CurrentCultureIgnoreCase))).ToList();
        }

        private void TxtFilterHostsV2Changed(object sender, TextChangedEventArgs e)
        {
            string filter = TbHostFilterV2.Text;
            string hostpoolid = TbHostHostPoolV2.Text;
            ICollectionView cv = CollectionViewSource.GetDefaultView(DgHostsV2.ItemsSource);

            // An empty filter removes the predicate, so every host in the bound list shows again.
            if (string.IsNullOrEmpty(filter))
            {
                cv.Filter = null;
            }
            else
            {
                // Matching is case-insensitive because both sides are upper-cased. A host is kept
                // if the filter occurs in its Fqdn, status, assigned user or last heartbeat text.
                // Hosts with no Properties are always hidden.
                cv.Filter = o =>
                {
                    WVD.V2.SessionHost p = o as WVD.V2.SessionHost;
                    if (p?.Properties == null) return false;
                    return $"{p.Fqdn ?? ""}".ToUpper().Contains(filter.ToUpper())
                           || $"{p.Properties.Status.ToString()}".ToUpper().Contains(filter.ToUpper())
                           || $"{p.Properties?.AssignedUser ?? ""}".ToUpper().Contains(filter.ToUpper())
                           || $"{p.Properties.LastHeartBeat.ToString()}".ToUpper().Contains(filter.ToUpper());
                };
            }
        }

        void UnCheckAllSessionHosts(object sender, object e)
        {
            // Selects the hosts of the pools whose Uuid string equals the pool text box. Every
            // matching tenant is searched, and the result is cleared whether or not it is
            // filtered.
            var sessionHosts = WVD.RdsTenants.SelectMany(n => n.HostPools.Where(m => m.Uuid.ToString() == TbHostHostPool.Text).SelectMany(o => o.SessionHosts));
            sessionHosts?.All(c =>
            {
                c.IsChecked = false;
                return true;
            });

            DgHosts.ItemsSource = null;
            // Rebuilt with ToList, so the grid gets a fresh view without the text filter.
            DgHosts.ItemsSource = WVD.RdsTenants.SelectMany(n => n.HostPools.Where(m => m.Uuid.ToString() == TbHostHostPool.Text).SelectMany(o => o.SessionHosts)).ToList();
        }

        void CheckAllSessionHosts(object sender, object e)
        {
            // Only rows that pass the current filter are checked.
            foreach (var item in System.Windows.Data.CollectionViewSource.GetDefaultView(DgHosts.ItemsSource))
            {
                ((SessionHost)item).IsChecked = true;
            }

            DgHosts.ItemsSource = null;
            DgHosts.ItemsSource = WVD.RdsTenants.SelectMany(n => n.HostPools.Where(m => m.Uuid.ToString() == TbHostHostPool.Text).SelectMany(o => o.SessionHosts)).ToList();
        }

        private void TxtFilterHostsChanged(object sender, TextChangedEventArgs e)
        {
            string filter = TbHostFilter.Text;
            string hostpool = TbHostHostPool.Text;
            ICollectionView cv = CollectionViewSource.GetDefaultView(DgHosts.ItemsSource);

            if (string.IsNullOrEmpty(filter))
            {
                cv.Filter = null;
            }
            else
            {
                cv.Filter = o =>
                {
                    // Hides items that are not SessionHost. Otherwise a host matches, ignoring
                    // case, on its name, status or last heartbeat text.
                    return o is SessionHost p && ($"{p.SessionHostName ?? ""}".ToUpper().Contains(filter.ToUpper()) ||
                                                 $"{p.Status.ToString()}".ToUpper().Contains(filter.ToUpper()) ||
                                                 $"{p.LastHeartBeat.ToString()}".ToUpper().Contains(filter.ToUpper()));
                };
            }
        }

        private void BtAppGroupShowManagedUserList_Click(object sender, RoutedEventArgs e)
        {
            // Makes the list visible before it is filled through ManagedUsersRefresh.
            LbManagedUsers.Visibility = Visibility.Visible;
            ManagedUsersRefresh(null, null);
        }

        private void TabSessionsV2_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A height of 0 means the top row is collapsed. A double-click restores the height
            // saved in _topGridRow; otherwise it collapses the row to 0.
            if (TopGridRow.Height.Value == 0) TopGridRow.Height = _topGridRow; else TopGridRow.Height = new GridLength(0);
        }

        private void CopySessionHostV2StateToClipboard(object sender, MouseButtonEventArgs e)
        {
            // _lastUid holds the Id of the last chosen V2 host. If no host has that Id, nothing is
            // copied.
            var selectedItem = Wvd2.SessionHosts.FirstOrDefault(n => n.Id == _lastUid);
            if (selectedItem != null) Clipboard.SetText(selectedItem.Properties.SessionHostHealthCheckResultTxt);
        }

        private void CopySessionHostStateToClipboard(object sender, MouseButtonEventArgs e)
        {
            // This lookup compares Guids, so _lastUid must hold a GUID string here for Guid.Parse
            // to succeed.
            var selectedItem = WVD.RdsTenants.SelectMany(x => x.HostPools).SelectMany(y => y.SessionHosts).FirstOrDefault(n => n.Uuid == Guid.Parse(_lastUid));
            if (selectedItem != null) Clipboard.SetText(selectedItem.SessionHostHealthCheckResultTxt);
        }

        private void MainWindow_OnMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Clearing the override restores the normal cursor of each element under the mouse.
            Mouse.OverrideCursor = null;
        }

        private void SelectPririvoMonitor(object sender, MouseButtonEventArgs e)
        {

            // The custom setting is changed only when the dialog reports ReturnOk; the value
            // copied is the dialog's LicenseKey.
            var dlg = new CustomLogAnalytics();
            dlg.ShowDialog();
            var ret = dlg.ReturnOk;
            if (ret)
                DataContextBinding.Rollout.LogAnalyticsCustomSetting01 = dlg.LicenseKey;
        }

        private void DgHostsV2_CopyingRowClipboardContent(object sender, DataGridRowClipboardEventArgs e)
        {
            // Keeps only the cell in the current column instead of the whole row. The row content
            // is indexed by display order, so if the current column has display index 2 in a
            // five-cell row, only the third value is copied.
            var cellContent = e.ClipboardRowContent[DgHostsV2.CurrentCell.Column.DisplayIndex];
            e.ClipboardRowContent.Clear();
            e.ClipboardRowContent.Add(cellContent);
        }

        private void DgHosts_OnCopyingRowClipboardContent(object sender, DataGridRowClipboardEventArgs e)
        {
            // Same single-cell copy as the V2 hosts grid, for the classic hosts grid.
            var cellContent = e.ClipboardRowContent[DgHosts.CurrentCell.Column.DisplayIndex];
            e.ClipboardRowContent.Clear();
            e.ClipboardRowContent.Add(cellContent);
        }

        private void DgVms_OnCopyingRowClipboardContent(object sender, DataGridRowClipboardEventArgs e)
        {
            // Same single-cell copy, for the VM grid.
            var cellContent = e.ClipboardRowContent[DgVms.CurrentCell.Column.DisplayIndex];
            e.ClipboardRowContent.Clear();
            e.ClipboardRowContent.Add(cellContent);
        }

        private void DgFsh_OnCopyingRowClipboardContent(object sender, DataGridRowClipboardEventArgs e)
        {
            // Same single-cell copy, for DgFsh.
            var cellContent = e.ClipboardRowContent[DgFsh.CurrentCell.Column.DisplayIndex];
            e.ClipboardRowContent.Clear();
            e.ClipboardRowContent.Add(cellContent);
        }

        private void DgSessions_OnCopyingRowClipboardContent(object sender, DataGridRowClipboardEventArgs e)
        {
            // Same single-cell copy, for the classic sessions grid.
            var cellContent = e.ClipboardRowContent[DgSessions.CurrentCell.Column.DisplayIndex];
            e.ClipboardRowContent.Clear();
            e.ClipboardRowContent.Add(cellContent);
        }

        private void DgSessionsV2_OnCopyingRowClipboardContent(object sender, DataGridRowClipboardEventArgs e)
        {
            // Same single-cell copy, for the V2 sessions grid.
            var cellContent = e.ClipboardRowContent[DgSessionsV2.CurrentCell.Column.DisplayIndex];
            e.ClipboardRowContent.Clear();
            e.ClipboardRowContent.Add(cellContent);
        }

        private void BtLbGalleryDefinition_Click(object sender, RoutedEventArgs e)
        {
            // The dialog is modal, so the fields below are read only after it closes.
            var dlg = new AddGalleryImageVersion(null);
            dlg.ShowDialog();
            if (dlg.ReturnOk)
            {
                // The selected locations are stored as the list box's SelectedItems collection.
                DataContextBinding.Capture.GalleryLocations = dlg.LbLocations.SelectedItems;
                DataContextBinding.Capture.GalleryImage = dlg.CbGalleryImage.SelectedItem as IGalleryImage;
                DataContextBinding.Capture.Gallery = dlg.CbSharedImageGallery.SelectedItem as IGallery;
                DataContextBinding.Capture.GalleryVersion = dlg.TbVersion.Text;
                // The null-conditional reads let missing selections print as empty text in the
                // summary, for example "Selected definition: g/img/1.0.0 in 2 location(s)".
                BtLbGalleryDefinitionSelected.Content =
                    $"Selected definition: {DataContextBinding.Capture.Gallery?.Name}/{DataContextBinding.Capture.GalleryImage?.Name}/{DataContextBinding.Capture.GalleryVersion} in {DataContextBinding.Capture.GalleryLocations?.Count} location(s)";
            }
        }
    }
}
