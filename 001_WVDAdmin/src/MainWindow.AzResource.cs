/*
 * Handles tree context actions on Azure scale sets and their single instances. Each handler finds
 * the selected item by _lastAzureId in AzRes.ScaleSets or AzRes.ScaleSetVms. Actions on a whole
 * set, and deleting one instance, first ask a Yes/No consent that defaults to No. The work is then
 * handed to WVD helpers. Removing or re-imaging first removes the session hosts found through the
 * scale set's WVD.Path tag, before the machines themselves are removed or re-imaged.
 */
using System;
using System.Linq;
using System.Windows;
using Microsoft.Azure.Management.Compute.Fluent;
using static WVDAdmin.WVD;

namespace WVDAdmin
{
    public partial class MainWindow
    {
        /// <summary>
        /// Opens the Update Scale Set tab for the selected set. Stored settings are loaded from the
        /// registry first, and the two password boxes are filled from them by hand. Name, id and
        /// host pool path are taken from the scale set afterwards, so these three replace whatever
        /// the registry held. If no scale set matches, all three become null.
        /// </summary>
        private void UpdateScaleSetForHostPool(object sender, RoutedEventArgs e)
        {
            var scaleSet = AzRes.ScaleSets.FirstOrDefault(c => c.Id == _lastAzureId);
            TabUpdateScaleSet.Visibility = Visibility.Visible;
            TabUpdateScaleSet.IsSelected = true;
            DataContextBinding.UpdateScaleSet.ReadFromRegistry();
            PbUpdateScaleSetLocalAdminPassword.Password = DataContextBinding.UpdateScaleSet.LocalAdminPassword;
            PbUpdateScaleSetDomainJoinUserPassword.Password = DataContextBinding.UpdateScaleSet.DomainJoinUserPassword;
            DataContextBinding.UpdateScaleSet.Name = scaleSet?.Name;
            DataContextBinding.UpdateScaleSet.Id = scaleSet?.Id;
            // With no WVD.Path tag, FirstOrDefault yields a default key/value pair whose Value is
            // null.
            DataContextBinding.UpdateScaleSet.HostPoolPath = scaleSet?.Tags?.FirstOrDefault(n => n.Key == "WVD.Path").Value;
            DataContextBinding.PropertiesChanged();
        }

        /// <summary>
        /// Reuses the generic AddNewEntity dialog's text field as the number input. An empty entry
        /// does nothing.
        /// </summary>
        private void AddAzScaleSetInstances(object sender, RoutedEventArgs e)
        {
            var scaleSet = AzRes.ScaleSets.FirstOrDefault(c => c.Id == _lastAzureId);
            if (scaleSet != null)
            {
                var dlg = new AddNewEntity();
                dlg.TbText.Text = "How many additional instances to you want (enter a number)?";
                dlg.ShowDialog();
                if (!string.IsNullOrEmpty(dlg.ResourceName))
                {
                    try
                    {
                        // Anything that is not an integer ends up in the catch. Adding the
                        // instances is not awaited and logs its own failures.
                        var addinstances = int.Parse(dlg.ResourceName);
                        AddAzScalSetInstances(scaleSet, addinstances);
                    }
                    catch (Exception)
                    {
                        Log.Warning("The entered value could not be parsed as a number.");
                    }
                }
            }
        }

        /// <summary>
        /// Each per-instance removal passes false so the schema is not refreshed every time. The
        /// tree is rebuilt once after all session hosts are gone, and only then is the scale set
        /// removal started.
        /// </summary>
        private void RemoveAzScaleSetInstances(object sender, RoutedEventArgs e)
        {
            var scaleSet = AzRes.ScaleSets.FirstOrDefault(c => c.Id == _lastAzureId);
            if (scaleSet != null && MessageBox.Show("Do you want to remove all instances of this Scale Set and referred session hosts?",
                    "Security consent", MessageBoxButton.YesNo, MessageBoxImage.Question,
                    MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                var virtualMachineScaleSetVms = AzRes.ScaleSetVms.Where(n => n.Parent.Id == scaleSet.Id);
                foreach (var scaleSetVirtualMachineInstance in virtualMachineScaleSetVms)
                {
                    RemoveSessionHostsForScaleSetInstances(scaleSetVirtualMachineInstance, false);
                }
                BuildTreeViewFromSchema();
                WVD.RemoveAzVmAsync(scaleSet, true);                
            }
        }

        /// <summary>
        /// Start, restart and deallocate for a whole set share this shape: the set is looked up, a
        /// consent dialog defaulting to No is shown, then the power call is made on the scale set
        /// object.
        /// </summary>
        private void StartAzScaleSetInstances(object sender, RoutedEventArgs e)
        {
            var scaleSet = AzRes.ScaleSets.FirstOrDefault(c => c.Id == _lastAzureId);
            if (scaleSet != null && MessageBox.Show("Do you want to start all instances of this Scale Set?",
                    "Security consent", MessageBoxButton.YesNo, MessageBoxImage.Question,
                    MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                ChangeAzVmPowerStateAsync(scaleSet, PowerState.Running);
            }
        }

        private void RestartAzScaleSetInstances(object sender, RoutedEventArgs e)
        {
            var scaleSet = AzRes.ScaleSets.FirstOrDefault(c => c.Id == _lastAzureId);
            if (scaleSet != null && MessageBox.Show("Do you want to restart all instances of this Scale Set?",
                    "Security consent", MessageBoxButton.YesNo, MessageBoxImage.Question,
                    MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                RestartAzVmAsync(scaleSet);
            }
        }

        private void DeallocateAzScaleSetInstances(object sender, RoutedEventArgs e)
        {
            var scaleSet = AzRes.ScaleSets.FirstOrDefault(c => c.Id == _lastAzureId);
            if (scaleSet != null && MessageBox.Show("Do you want to deallocate all instances of this Scale Set?",
                    "Security consent", MessageBoxButton.YesNo, MessageBoxImage.Question,
                    MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                ChangeAzVmPowerStateAsync(scaleSet, PowerState.Deallocated);
            }
        }

        private void ReImageAzScaleSetInstances(object sender, RoutedEventArgs e)
        {
            // Re-imaging is refused unless the WVD.LastTokenValidTo tag is at least an hour from
            // expiry. A missing scale set or tag, or a value DateTime.Parse rejects, throws into
            // the catch below, which only logs an error.
            DateTime? lastTokenValidTo = null;
            try
            {
                var scaleSetSource = AzRes.ScaleSets.FirstOrDefault(c => c.Id == _lastAzureId)
                    ?.Tags.FirstOrDefault(n => n.Key == "WVD.LastTokenValidTo").Value.Replace("#", "");
                lastTokenValidTo = DateTime.Parse(scaleSetSource);

                // Example: a token valid to 14:30 UTC is shifted to 13:30. At 13:45 UTC that is
                // earlier than now, so the warning is shown and nothing is re-imaged.
                if (lastTokenValidTo == null || lastTokenValidTo.Value.AddHours(-1) < DateTime.UtcNow)
                {
                    MessageBox.Show($"The WVD token for this scale set could be too old or is invalid: {lastTokenValidTo} A token must at least be valid for an hour for each re-imaging or for adding new instances to a Scale Set. Please update the Scale Set with right-click and 'Update WVD token' first.", "WVD Token issue");
                }
                else
                {
                    if (MessageBox.Show("Are you sure to re-image all instances of this Scale Set?",
                            "Security consent", MessageBoxButton.YesNo, MessageBoxImage.Question,
                            MessageBoxResult.No) == MessageBoxResult.Yes)
                    {
                        // The set is looked up again by the same id. Its instances' session hosts
                        // are removed, each with a schema refresh, before the re-image call.
                        var scaleSetSource2 = AzRes.ScaleSets.FirstOrDefault(c => c.Id == _lastAzureId);
                        var virtualMachineScaleSetVms = AzRes.ScaleSetVms.Where(n => n.Parent.Id == scaleSetSource2.Id);
                        foreach (var scaleSetVirtualMachineInstance in virtualMachineScaleSetVms)
                        {
                            RemoveSessionHostsForScaleSetInstances(scaleSetVirtualMachineInstance);
                        }
                        WVD.ReImageScaleSetInstance(scaleSetSource2, true);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(
                    $"The WVD.LastTokenValidTo time from the Scale Set could not be resolved. Make sure that this Scale Set was built with WVDAdmin or try to update the WVD registration on the Scale Set. Error message: {ex.Message}");
            }
        }

        /// <summary>
        /// Deletes only the scale set. Session hosts are left alone here, which the prompt asks the
        /// user to handle.
        /// </summary>
        private void RemoveAzScaleSet(object sender, RoutedEventArgs e)
        {
            var scaleSetSource = AzRes.ScaleSets.FirstOrDefault(c => c.Id == _lastAzureId);
            if (scaleSetSource != null &&  MessageBox.Show($"Would you like to delete the Scale Set {scaleSetSource.Name}? Make sure that you delete existing WVD session hosts as well.",
                    "Security consent", MessageBoxButton.YesNo, MessageBoxImage.Question,
                    MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                WVD.RemoveAzVmScalSetAsync(scaleSetSource);
            }
        }

        /// <summary>
        /// Deletes one instance: its session host is removed from the host pool first, then the VM
        /// itself.
        /// </summary>
        private void RemoveAzScaleSetInstance(object sender, RoutedEventArgs e)
        {
            var scaleSetVirtualMachineInstanceSource = AzRes.ScaleSetVms.FirstOrDefault(c => c.Id == _lastAzureId);
            if (scaleSetVirtualMachineInstanceSource != null && MessageBox.Show(
                    $"Would you like to delete {scaleSetVirtualMachineInstanceSource.ComputerName} in Scale Set {scaleSetVirtualMachineInstanceSource.Parent.Name} and referred session hosts?",
                    "Security consent", MessageBoxButton.YesNo, MessageBoxImage.Question,
                    MessageBoxResult.No) == MessageBoxResult.Yes)
            {
                RemoveSessionHostsForScaleSetInstances(scaleSetVirtualMachineInstanceSource);
                WVD.RemoveAzVmAsync(scaleSetVirtualMachineInstanceSource, true);
            }
        }

        /// <summary>
        /// Finds the session host that belongs to a scale set instance and removes it from WVD and
        /// from the schema. Nothing happens when the source, its parent's WVD.Path tag or a
        /// matching session host is missing. refreshSchema is passed on so callers removing many
        /// hosts can defer the refresh.
        /// </summary>
        private void RemoveSessionHostsForScaleSetInstances(IVirtualMachineScaleSetVM source, bool refreshSchema = true)
        {
            var hostPoolPath = source?.Parent?.Tags.FirstOrDefault(n => n.Key == "WVD.Path").Value;
            if (hostPoolPath != null)
            {
                var hostPoolPathSplitted = hostPoolPath?.Split('\\');
                // The path holds tenant, tenant group and host pool separated by backslashes. For
                // example, T\G\P splits into the three parts matched below; shorter paths are
                // skipped.
                if (hostPoolPathSplitted.Length > 2)
                {
                    var sessionHostSource = RdsTenants.SelectMany(a => a.HostPools).SelectMany(b => b.SessionHosts)
                        .FirstOrDefault(c =>
                            c.TenantName == hostPoolPathSplitted[0] &&
                            c.TenantGroupName == hostPoolPathSplitted[1] &&
                            c.HostPoolName == hostPoolPathSplitted[2] &&
                            (c.SessionHostName.StartsWith(source.ComputerName + ".") ||
                             c.SessionHostName == source.ComputerName));
                    if (sessionHostSource != null)
                    {
                        Log.Info($"{source.ComputerName}: Removing session host from WVD");
                        // The schema entry is removed only when WVD removal reports success.
                        if (WVD.RemoveRdsSessionHost(sessionHostSource))
                        {
                            WVD.RemoveItemFromSchema(sessionHostSource.Uuid.ToString(), refreshSchema);
                            Log.Info($"{source.ComputerName}: Resource removed");
                        }
                        else
                        {
                            Log.Error($"{source.ComputerName}: Resource could not be removed.");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Single-instance start and restart act at once, without a consent dialog.
        /// </summary>
        private void StartAzScaleSetInstance(object sender, RoutedEventArgs e)
        {
            var scaleSet = AzRes.ScaleSetVms.FirstOrDefault(c => c.Id == _lastAzureId);
            if (scaleSet != null)
            {
                ChangeAzVmPowerStateAsync(scaleSet, PowerState.Running);
            }
        }

        private void RestartAzScaleSetInstance(object sender, RoutedEventArgs e)
        {
            var scaleSet = AzRes.ScaleSetVms.FirstOrDefault(c => c.Id == _lastAzureId);
            if (scaleSet != null)
            {
                RestartAzVmAsync(scaleSet);
            }
        }
    }
}
