/*
 * Holds the main window's shared static state: one data context with fresh rollout, capture,
 * scale-set update and tag objects, an Azure Resource Graph query for a short list of virtual
 * machines, and a wait-cursor helper. The helper counts nested busy calls so that overlapping
 * operations keep the wait cursor until the last one ends.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Azure.Management.Compute.Fluent;
using static WVDAdmin.WVD;

namespace WVDAdmin {

    /// <summary>
    ///     Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {

        public static DataContextClass DataContextBinding = new DataContextClass {
            Rollout = new Rollout(),
            Capture = new Capture(),
            UpdateScaleSet = new UpdateScaleSet(),
            DeploymentTags = new DeploymentTagsClass()
        };


        private static bool _v1 = true;
        private static bool _v2 = true;
        private static GridLength _topGridRow = new GridLength(0);

        /// <summary>
        /// The left outer join keeps VMs without a matching network interface. Only the first NIC
        /// and its first IP configuration are read. IsSessionHostTagged is true when either path
        /// tag is longer than five characters.
        /// </summary>
        public static string _vmShortInfoQuery = @"Resources | where type == ""microsoft.compute/virtualmachines""" +
                                                 @"| extend nicId=tostring(properties.networkProfile.networkInterfaces[0].id)" +
                                                 @"| join kind=leftouter (Resources" +
                                                 @"| where type == ""microsoft.network/networkinterfaces""" +
                                                 @"| project nicId=id,properties.ipConfigurations[0].properties.privateIPAddress) on nicId" +
                                                 @"| project Name=name, SubscriptionId=subscriptionId, ResourceGroup=resourceGroup" +
                                                 @", Location=location, Id=id, ProvisioningState=properties.provisioningState" +
                                                 @", VmSize=properties.hardwareProfile.vmSize, PowerState=properties.extended.instanceView.powerState.displayStatus" +
                                                 @",HibernationState=properties.extended.instanceView.hibernationState.displayStatus" +
                                                 @", VmId=properties.vmId" +
                                                 @", Ip=properties_ipConfigurations_0_properties_privateIPAddress" +
                                                 @", IsSessionHostTagged=strlen(tags[""WVD.Path""])>5 or strlen(tags[""AVD.Path""])>5 | order by Name";

        public class MouseDonut {
            /// <summary>
            /// Static, so the count is shared by every MouseDonut instance.
            /// </summary>
            private static int _donutCounter;

            /// <summary>
            /// Appends the text, scrolls to the end and refreshes the log box in one delegate
            /// passed to MainDispatcher.Invoke.
            /// </summary>
            public void WriteToLb(string message) {
                MainDispatcher.Invoke(() => {
                    App.WvdMainForm.TxLogs.AppendText(message);
                    App.WvdMainForm.TxLogs.ScrollToEnd();
                    App.WvdMainForm.TxLogs.Refresh();
                });
            }

            /// <summary>
            /// Passing false does nothing, so a caller must pass the same flag to Off.
            /// </summary>
            public void On(bool start) {
                if (!start) {
                    return;
                }

                _donutCounter++;
                Mouse.OverrideCursor = Cursors.Wait;
            }

            public void Off(bool start) {
                if (!start) {
                    return;
                }

                _donutCounter--;

                // Example: two On calls raise the count to 2. The first Off leaves 1 and keeps the
                // wait cursor, and the second Off reaches 0 and clears it.
                if (_donutCounter >= 1) {
                    return;
                }

                Mouse.OverrideCursor = null;
            }
        }


        #region BundleInfo

        /// <summary>
        /// Matches a scale-set VM whose Id equals _lastAzureId using ordinary == comparison.
        /// </summary>
        private bool nh(IVirtualMachineScaleSetVM c) {
            return c.Id == _lastAzureId;
        }
    }

    #endregion BundleInfo
}
