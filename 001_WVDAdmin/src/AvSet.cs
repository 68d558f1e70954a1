/*
 * Implements IAvailabilitySet with nothing but a settable Name: every get-only property has no
 * setter and no constructor assigns it, so each reads as null, zero or its type's default, and
 * each of the four methods throws NotSupportedException. An instance can therefore sit in any
 * IAvailabilitySet collection, such as AzResource.AvSets, as long as the code reading it touches
 * only Name.
 */
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Compute.Fluent.AvailabilitySet.Update;
using Microsoft.Azure.Management.Compute.Fluent.Models;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace WVDAdmin
{
    public partial class WVD
    {
        /// <summary>
        /// Private nested type, so only code inside WVD can create it; other code sees it only
        /// through IAvailabilitySet.
        /// </summary>
        private class AvSet : IAvailabilitySet
        {
            public string Key { get; }

            public string Id { get; }

            public string Name { get; set; }

            public string Type { get; }

            public string RegionName { get; }

            public Region Region { get; }

            public IReadOnlyDictionary<string, string> Tags { get; }

            public string ResourceGroupName { get; }

            public IComputeManager Manager { get; }

            public AvailabilitySetInner Inner { get; }

            public IAvailabilitySet Refresh()
            {
                throw new System.NotSupportedException();
            }

            public Task<IAvailabilitySet> RefreshAsync(CancellationToken cancellationToken = default)
            {
                throw new System.NotSupportedException();
            }

            public IUpdate Update()
            {
                throw new System.NotSupportedException();
            }

            public IEnumerable<IVirtualMachineSize> ListVirtualMachineSizes()
            {
                throw new System.NotSupportedException();
            }

            public int FaultDomainCount { get; }
            public AvailabilitySetSkuTypes Sku { get; }
            public IReadOnlyList<InstanceViewStatus> Statuses { get; }
            public int UpdateDomainCount { get; }
            public ISet<string> VirtualMachineIds { get; }
            public IProximityPlacementGroup ProximityPlacementGroup { get; }
        }
    }
}
