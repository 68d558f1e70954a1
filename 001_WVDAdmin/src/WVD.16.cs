/*
 * Creates one Azure virtual machine from a snapshot, a managed or marketplace image, or a gallery
 * image version, then customizes it and joins it. The steps run in a fixed order: map the storage
 * type, resolve the image source, pick a zone, build tags, create the NICs, build the VM
 * definition for the chosen disk model, create the VM, then attach ASGs or load-balancer pools,
 * add extensions and run the join script through Run Command. Two SDK layers split the work. The
 * fluent `azure` object creates NICs, vault secrets and extensions, the ARM client creates disks,
 * NSGs and the VM, and each created VM is re-read through the fluent API. Any exception ends in a
 * logged error and a null result. A capacity error triggers one rollback and one retry with the
 * size named in the error text.
 */
using Azure;
using Azure.Core;
using Azure.ResourceManager.Compute;
using Azure.ResourceManager.Compute.Models;
using Azure.ResourceManager.Network;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using GenericResourceInner = Microsoft.Azure.Management.ResourceManager.Fluent.Models.GenericResourceInner;
using IAvailabilitySet = Microsoft.Azure.Management.Compute.Fluent.IAvailabilitySet;
using INetwork = Microsoft.Azure.Management.Network.Fluent.INetwork;
using INetworkInterface = Microsoft.Azure.Management.Network.Fluent.INetworkInterface;
using IResourceGroup = Microsoft.Azure.Management.ResourceManager.Fluent.IResourceGroup;
using ISnapshot = Microsoft.Azure.Management.Compute.Fluent.ISnapshot;
using ISubnet = Microsoft.Azure.Management.Network.Fluent.ISubnet;
using IVirtualMachine = Microsoft.Azure.Management.Compute.Fluent.IVirtualMachine;
using IVirtualMachineCustomImage = Microsoft.Azure.Management.Compute.Fluent.IVirtualMachineCustomImage;
using JsonWebKeyEncryptionAlgorithm = Microsoft.Azure.Management.KeyVault.Fluent.Models.JsonWebKeyEncryptionAlgorithm;
using ManagedServiceIdentity = Azure.ResourceManager.Models.ManagedServiceIdentity;
using ManagedServiceIdentityType = Azure.ResourceManager.Models.ManagedServiceIdentityType;
using PowerState = Microsoft.Azure.Management.Compute.Fluent.PowerState;
using RunCommandInput = Microsoft.Azure.Management.Compute.Fluent.Models.RunCommandInput;
using RunCommandInputParameter = Microsoft.Azure.Management.Compute.Fluent.Models.RunCommandInputParameter;
using SecurityRuleAccess = Azure.ResourceManager.Network.Models.SecurityRuleAccess;
using SecurityRuleDirection = Azure.ResourceManager.Network.Models.SecurityRuleDirection;
using SecurityRuleProtocol = Azure.ResourceManager.Network.Models.SecurityRuleProtocol;
using StorageAccountTypes = Microsoft.Azure.Management.Compute.Fluent.Models.StorageAccountTypes;
using VirtualMachineSizeTypes = Microsoft.Azure.Management.Compute.Fluent.Models.VirtualMachineSizeTypes;
using WritableSubResource = Azure.ResourceManager.Resources.Models.WritableSubResource;

namespace WVDAdmin
{
    public partial class WVD
    {
        /// <summary>
        /// Returns the created VM, or null after any failure, a script error during the snapshot
        /// steps, or an ephemeral request on a snapshot. Preconditions: imageObj must be a
        /// snapshot, an IVirtualMachineCustomImageDetail or a CustomGalleryImageVersionDetail.
        /// subnet must expose its parent network. wvdRegistrationKey must not be null, because its
        /// Token is read outside any local try. Empty optional strings switch their feature off,
        /// and diskSizeInGb 0 keeps the source size. retryMode true turns off the capacity retry,
        /// and the method sets it itself when it recurses.
        /// </summary>
        public static async Task<IVirtualMachine> CreateVmFromImageAsync(string vmName, object imageObj, IResourceGroup resourceGroup, ISubnet subnet, string localAdminName, string localAdminPassword, StorageAccountTypes storageType, VirtualMachineSizeTypes vmSize, string domainJoinUserName, string domainJoinUserPassword, string domainJoinOu, string domainFqdn, RegistrationInfo wvdRegistrationKey, bool isLicenseTypeClient = false, int diskSizeInGb = 0, IAvailabilitySet avSet = null, DeploymentTagsClass deploymentTagsClass = null, string asgIds = "", bool isNetworkAccelerated = false, bool aadOnly = false, bool downloadAgent = true, bool registerMem = false, bool enableSecureBoot = false, bool enableHibernation = false, string lbpoolIds = "", string logAnalyticsWorspaceId = "", string logAnalyticsWorspaceKey = "", string logSepagoAnalyticsWorspaceId = "", string logSepagoAnalyticsWorspaceKey = "", string sepagoLicense = "", string vaultId = "", string vaultKeyUrl = "", string secondNicSubnet = "", bool retryMode = false)
        {
            // Declared outside the try so the outer catch can still remove the background-process
            // entry that this Add call registers.
            Guid logGuid = new Guid();

            try
            {
                // Show in Background Process in UI
                logGuid = App.WvdMainForm.ViewBackGroundProcessesAdd(vmName, "Creating a new VM from image");

                // sourceStr becomes the WVD.Source tag. useDefaultDisk and isSnapShot choose
                // between the definition branches below. imageRef carries whichever image the OS
                // disk is built from.
                string sourceStr = "";
                bool useDefaultDisk = false;
                ISnapshot SnapShotObj = null;
                bool isSnapShot = false;
                IVirtualMachineCustomImage virtualMachineCustomImageObj = null;
                CustomGalleryImageVersion customGalleryImageVersionObj = null;
                ImageReference imageRef = null;
                IVirtualMachine vm = null;
                INetworkInterface nic = null;
                INetworkInterface nic2 = null;
                VirtualMachineData virtualMachineData = null;
                // Stays an empty profile unless secure boot is requested, so image-based VMs
                // without it send no security type.
                SecurityProfile secureSettings = new SecurityProfile();
                StorageAccountType storageTypeEnum;
                // Set by the Run Command output checks. One flag is shared by the generalize,
                // rename and join runs.
                bool errorOccurrd = false;

                // Converts the fluent storage enum into the ARM enum used by managed OS disks. For
                // example, PremiumLRS becomes PremiumLrs. Any other value, the ephemeral marker
                // included, falls back to StandardLrs, which the ephemeral branches never read.
                if (storageType == StorageAccountTypes.StandardLRS)
                {
                    storageTypeEnum = StorageAccountType.StandardLrs;
                }
                else if (storageType == StorageAccountTypes.PremiumLRS)
                {
                    storageTypeEnum = StorageAccountType.PremiumLrs;
                }
                else if (storageType == StorageAccountTypes.UltraSSDLRS)
                {
                    storageTypeEnum = StorageAccountType.UltraSsdLrs;
                }
                else if (storageType == StorageAccountTypes.StandardSSDLRS)
                {
                    storageTypeEnum = StorageAccountType.StandardSsdLrs;
                }
                else
                {
                    storageTypeEnum = StorageAccountType.StandardLrs;
                }

                // The kind of source is decided by the runtime type's name string. Any object that
                // is neither of the first two names is cast to CustomGalleryImageVersionDetail. If
                // that cast fails, the outer catch turns the error into a null result.
                if (imageObj.GetType().Name == "SnapshotImpl")
                {
                    isSnapShot = true;
                    SnapShotObj = imageObj as ISnapshot;
                    sourceStr = SnapShotObj.Name;

                    WVD.Log.Info(vmName + ": Creating vm from snapshot");
                }
                else if (imageObj.GetType().Name == "IVirtualMachineCustomImageDetail")
                {
                    // Chooses the non-gallery definition branches. For every source the OS disk is
                    // still created from imageRef.
                    useDefaultDisk = false;
                    virtualMachineCustomImageObj = ((IVirtualMachineCustomImageDetail)imageObj).IVirtualMachineCustomImageObj;

                    // A detail without an image object stands for a marketplace image and is
                    // described by MarketPlaceId instead.
                    if (virtualMachineCustomImageObj == null)
                    {
                        sourceStr = ((IVirtualMachineCustomImageDetail)imageObj).MarketPlaceId;
                        // Expects "publisher:offer:sku". For example, "pub:off:sku1" gives
                        // Publisher pub, Offer off and Sku sku1, and the version is pinned to
                        // "latest". Parts after the third are ignored. Fewer than three parts
                        // throw IndexOutOfRangeException, which the outer catch turns into null.
                        var parts = sourceStr.Split(':');
                        imageRef = new ImageReference();
                        imageRef.Offer = parts[1];
                        imageRef.Publisher = parts[0];
                        imageRef.Sku = parts[2];
                        imageRef.Version = "latest";

                        WVD.Log.Info(vmName + ": Creating vm from market place image");
                    }
                    else
                    {
                        // A custom image is referenced only by its resource id. Publisher, offer
                        // and sku stay unset.
                        imageRef = new ImageReference()
                        {
                            Id = new ResourceIdentifier(virtualMachineCustomImageObj.Id)
                        };

                        sourceStr = virtualMachineCustomImageObj.Name;

                        WVD.Log.Info(vmName + ": Creating vm from image");
                    }
                }
                else
                {
                    useDefaultDisk = true;
                    // The display name feeds the tag, and the gallery image version's id becomes
                    // the image reference.
                    customGalleryImageVersionObj = ((CustomGalleryImageVersionDetail)imageObj).CustomGalleryImageVersionObj;
                    sourceStr = customGalleryImageVersionObj.DisplayName;
                    imageRef = new ImageReference()
                    {
                        Id = new ResourceIdentifier(customGalleryImageVersionObj.GalleryImageVersion.Id)
                    };

                    WVD.Log.Info(vmName + ": Creating vm from image gallery");
                }

                // Trusted launch with secure boot and a virtual TPM. The snapshot path ignores
                // this profile and takes its security type from the copied disk. The flag also
                // installs the GuestAttestation extension later.
                if (enableSecureBoot)
                {
                    secureSettings = new SecurityProfile
                    {
                        SecurityType = SecurityType.TrustedLaunch,
                        UefiSettings = new UefiSettings
                        {
                            IsSecureBootEnabled = true,
                            IsVirtualTpmEnabled = true
                        }
                    };
                }

                // An avSet whose name equals one of the VirtualAvSetNameForZone* names acts only
                // as a zone selector. It is never attached as an availability set. The generic
                // zones name leaves queueId at 0, so the zone is derived from the VM name below.
                bool isZonePlaced = false;
                int queueId = 0;
                if (avSet?.Name == VirtualAvSetNameForZones)
                {
                    isZonePlaced = true;
                }
                if (avSet?.Name == VirtualAvSetNameForZone1)
                {
                    isZonePlaced = true; queueId = 1;
                }
                if (avSet?.Name == VirtualAvSetNameForZone2)
                {
                    isZonePlaced = true; queueId = 2;
                }
                if (avSet?.Name == VirtualAvSetNameForZone3)
                {
                    isZonePlaced = true; queueId = 3;
                }
                // Not found? Calculate Zone
                if (queueId == 0)
                {
                    // Sums the character codes of the name so the same name always lands in the
                    // same zone. For example, "avd-1" gives 97+118+100+45+49 = 409, and 409 % 3 +
                    // 1 = 2, so Zone_2 is used.
                    foreach (char chr in vmName.ToCharArray())
                    {
                        queueId += (int)chr;
                    }

                    // After this step queueId is always 1, 2 or 3. It is still computed for VMs
                    // that are not zone-placed, but there only the zone branches read it.
                    queueId = queueId % 3 + 1;
                }

                // Adds the zone number to progress messages, for example " (2)", only when the VM
                // is zone-placed.
                string appendStr = !isZonePlaced ? "" : string.Format(" ({0})", queueId);

                // Maps 1 and 2 directly, and 3 reaches the default case. av is inserted into the
                // VM's Zones only in the zone-placed definitions.
                AvailabilityZoneId av = AvailabilityZoneId.Zone_1;
                switch (queueId)
                {
                    case 1: av = AvailabilityZoneId.Zone_1; break;
                    case 2: av = AvailabilityZoneId.Zone_2; break;
                    default: av = AvailabilityZoneId.Zone_3; break;
                }

                WVD.Log.Info(vmName + ": Building vm" + appendStr);

                // These tags go onto the NICs, the snapshot disk, the VM and the ASG/LB update.
                Dictionary<string, string> deploymentTags = DeploymentTagsToDictionary(deploymentTagsClass);

                try
                {
                    if (!MainWindow.NoTags())
                    {
                        deploymentTags.Add("WVD.Create", "WVDAdmin");
                        // The VM is tagged as a session host only when a registration token is
                        // present.
                        deploymentTags.Add("WVD.Type", (!string.IsNullOrEmpty(wvdRegistrationKey?.Token)) ? "SessionHost" : "VM");
                        deploymentTags.Add("WVD.Host", vmName);
                        deploymentTags.Add("WVD.Source", sourceStr);
                        deploymentTags.Add("WVD.Path", wvdRegistrationKey.TenantName + @"\" + wvdRegistrationKey.TenantGroupName + @"\" + wvdRegistrationKey.HostPoolName);
                    }
                }
                catch { }

                // Get Azure
                var azure = await GetAzureAuthentication(GetSubscriptionFromResourceId(((IHasParent<INetwork>)subnet).Parent.Id));
                // Both SDKs work in the subscription taken from the subnet's parent network. The
                // resource group is then looked up in that same subscription, so it must live
                // there. GetArmClient prepares _armClient, which the next call uses.
                await GetArmClient();

                var subsResult = await _armClient.GetSubscriptions().GetAsync(GetSubscriptionFromResourceId(((IHasParent<INetwork>)subnet).Parent.Id));
                var subscription = subsResult.Value;
                // The ARM resource group gives access to the disks, NSGs and VMs created below.
                var getRGResult = await subscription.GetResourceGroupAsync(resourceGroup.Name);

                // The primary NIC is named "<vmName>_nic" and uses the network's region and a
                // dynamic private IP. Its subnet is found by name within the parent network. The
                // accelerated variant differs only by WithAcceleratedNetworking.
                if (!isNetworkAccelerated)
                {
                    nic = await azure.NetworkInterfaces
                        .Define(vmName + "_nic")
                        .WithRegion(((IHasParent<INetwork>)subnet).Parent.RegionName)
                        .WithExistingResourceGroup(resourceGroup)
                        .WithExistingPrimaryNetwork(((IHasParent<INetwork>)subnet).Parent)
                        .WithSubnet(((IHasName)subnet).Name)
                        .WithPrimaryPrivateIPAddressDynamic()
                        .WithTags(deploymentTags)
                        .CreateAsync();
                }
                else
                {
                    nic = await azure.NetworkInterfaces
                        .Define(vmName + "_nic")
                        .WithRegion(((IHasParent<INetwork>)subnet).Parent.RegionName)
                        .WithExistingResourceGroup(resourceGroup)
                        .WithExistingPrimaryNetwork(((IHasParent<INetwork>)subnet).Parent)
                        .WithSubnet(((IHasName)subnet).Name)
                        .WithPrimaryPrivateIPAddressDynamic()
                        .WithAcceleratedNetworking()
                        .WithTags(deploymentTags)
                        .CreateAsync();
                }

                if (!string.IsNullOrEmpty(secondNicSubnet))
                {
                    WVD.Log.Info(vmName + ": Building second NIC");

                    // The network and the subnet name both come from the id through these helpers.
                    // The subnet is then selected by name in WithSubnet.
                    var subnet2Networks = await azure.Networks.GetByIdAsync(GetPartsOfResourceId(secondNicSubnet, 8));
                    var subnet2Name = GetPartOfResourceId(secondNicSubnet, 10);
                    var subnets = subnet2Networks.Subnets.FirstOrDefault(sn => sn.Key == subnet2Name);

                    if (!isNetworkAccelerated)
                    {
                        nic2 = await azure.NetworkInterfaces
                            .Define(vmName + "_2_nic")
                            .WithRegion(subnet2Networks.RegionName)
                            .WithExistingResourceGroup(resourceGroup)
                            .WithExistingPrimaryNetwork(subnet2Networks)
                            .WithSubnet(subnet2Name)
                            .WithPrimaryPrivateIPAddressDynamic()
                            .WithTags(deploymentTags)
                            .CreateAsync();
                    }
                    else
                    {
                        nic2 = await azure.NetworkInterfaces
                            .Define(vmName + "_2_nic")
                            .WithRegion(subnet2Networks.RegionName)
                            .WithExistingResourceGroup(resourceGroup)
                            .WithExistingPrimaryNetwork(subnet2Networks)
                            .WithSubnet(subnet2Name)
                            .WithPrimaryPrivateIPAddressDynamic()
                            .WithAcceleratedNetworking()
                            .WithTags(deploymentTags)
                            .CreateAsync();
                    }
                }

                // An ephemeral OS disk is created from an image onto the VM's local storage. A
                // snapshot cannot be a source this way, so this case stops with a warning and a
                // null result.
                if (storageType.Value == StorageAccountTypeEphemeral.Ephemeral.Value)
                {
                    if (isSnapShot)
                    {
                        WVD.Log.Warning("Ephemeral disks are not supported while directly building vms based on an existing VM. Use a custom image to create ephemeral hosts");
                        App.WvdMainForm.ViewBackGroundProcessesSub(logGuid);
                        return null;
                    }

                    // Every ephemeral definition uses DiffDiskOption.Local with read-only caching
                    // and sets no managed-disk storage type. The zone-placed variants also add the
                    // zone.
                    if (isZonePlaced)
                    {
                        if (useDefaultDisk)
                        {
                            virtualMachineData = new VirtualMachineData(((IHasParent<INetwork>)subnet).Parent.RegionName)
                            {
                                SecurityProfile = secureSettings,
                                LicenseType = isLicenseTypeClient ? "Windows_Client" : "Windows_Server",
                                HardwareProfile = new VirtualMachineHardwareProfile()
                                {
                                    VmSize = vmSize.Value,
                                },
                                AdditionalCapabilities = new AdditionalCapabilities(),
                                NetworkProfile = new VirtualMachineNetworkProfile()
                                {
                                    NetworkInterfaces =
                                    {
                                        new VirtualMachineNetworkInterfaceReference()
                                        {
                                            // With DeleteOption.Delete the NIC is removed together
                                            // with the VM. Primary marks it as the VM's first
                                            // interface.
                                            Id = new ResourceIdentifier(nic.Id),
                                            DeleteOption = ComputeDeleteOption.Delete,
                                            Primary = true
                                        } // NIC
                                    }
                                },
                                StorageProfile = new VirtualMachineStorageProfile()
                                {
                                    ImageReference = imageRef,
                                    OSDisk = new VirtualMachineOSDisk(DiskCreateOptionType.FromImage)
                                    {
                                        OSType = SupportedOperatingSystemType.Windows,
                                        Caching = CachingType.ReadOnly,
                                        DeleteOption = DiskDeleteOptionType.Delete,
                                        DiffDiskSettings = new DiffDiskSettings()
                                        {
                                            Option = DiffDiskOption.Local
                                        }
                                    }
                                },
                                OSProfile = new VirtualMachineOSProfile()
                                {
                                    AdminUsername = localAdminName,
                                    AdminPassword = localAdminPassword,
                                    ComputerName = vmName
                                }
                            };
                            // Inserting at index 0 into an empty list makes av the only zone of
                            // the VM.
                            virtualMachineData.Zones.Insert(0, av.Value);
                        }
                        else
                        {
                            virtualMachineData = new VirtualMachineData(((IHasParent<INetwork>)subnet).Parent.RegionName)
                            {
                                SecurityProfile = secureSettings,
                                LicenseType = isLicenseTypeClient ? "Windows_Client" : "Windows_Server",
                                HardwareProfile = new VirtualMachineHardwareProfile()
                                {
                                    VmSize = vmSize.Value,
                                },
                                AdditionalCapabilities = new AdditionalCapabilities(),
                                NetworkProfile = new VirtualMachineNetworkProfile()
                                {
                                    NetworkInterfaces =
                                    {
                                        new VirtualMachineNetworkInterfaceReference()
                                        {
                                            Id = new ResourceIdentifier(nic.Id),
                                            DeleteOption = ComputeDeleteOption.Delete,
                                            Primary = true
                                        } // NIC
                                    }
                                },
                                StorageProfile = new VirtualMachineStorageProfile()
                                {
                                    ImageReference = imageRef,
                                    OSDisk = new VirtualMachineOSDisk(DiskCreateOptionType.FromImage)
                                    {
                                        OSType = SupportedOperatingSystemType.Windows,
                                        Caching = CachingType.ReadOnly,
                                        DeleteOption = DiskDeleteOptionType.Delete,
                                        DiffDiskSettings = new DiffDiskSettings()
                                        {
                                            Option = DiffDiskOption.Local
                                        }
                                    }
                                },
                                OSProfile = new VirtualMachineOSProfile()
                                {
                                    AdminUsername = localAdminName,
                                    AdminPassword = localAdminPassword,
                                    ComputerName = vmName
                                }
                            };
                            virtualMachineData.Zones.Insert(0, av.Value);
                        }
                    }
                    else
                    {
                        if (useDefaultDisk)
                        {
                            virtualMachineData = new VirtualMachineData(((IHasParent<INetwork>)subnet).Parent.RegionName)
                            {
                                SecurityProfile = secureSettings,
                                LicenseType = isLicenseTypeClient ? "Windows_Client" : "Windows_Server",
                                HardwareProfile = new VirtualMachineHardwareProfile()
                                {
                                    VmSize = vmSize.Value,
                                },
                                AdditionalCapabilities = new AdditionalCapabilities(),
                                NetworkProfile = new VirtualMachineNetworkProfile()
                                {
                                    NetworkInterfaces =
                                    {
                                        new VirtualMachineNetworkInterfaceReference()
                                        {
                                            Id = new ResourceIdentifier(nic.Id),
                                            DeleteOption = ComputeDeleteOption.Delete,
                                            Primary = true
                                        } // NIC
                                    }
                                },
                                StorageProfile = new VirtualMachineStorageProfile()
                                {
                                    ImageReference = imageRef,
                                    OSDisk = new VirtualMachineOSDisk(DiskCreateOptionType.FromImage)
                                    {
                                        OSType = SupportedOperatingSystemType.Windows,
                                        Caching = CachingType.ReadOnly,
                                        DeleteOption = DiskDeleteOptionType.Delete,
                                        DiffDiskSettings = new DiffDiskSettings()
                                        {
                                            Option = DiffDiskOption.Local
                                        }
                                    }
                                },
                                OSProfile = new VirtualMachineOSProfile()
                                {
                                    AdminUsername = localAdminName,
                                    AdminPassword = localAdminPassword,
                                    ComputerName = vmName
                                }
                            };
                        }
                        else
                        {
                            virtualMachineData = new VirtualMachineData(((IHasParent<INetwork>)subnet).Parent.RegionName)
                            {
                                SecurityProfile = secureSettings,
                                LicenseType = isLicenseTypeClient ? "Windows_Client" : "Windows_Server",
                                HardwareProfile = new VirtualMachineHardwareProfile()
                                {
                                    VmSize = vmSize.Value,
                                },
                                AdditionalCapabilities = new AdditionalCapabilities(),
                                NetworkProfile = new VirtualMachineNetworkProfile()
                                {
                                    NetworkInterfaces =
                                    {
                                        new VirtualMachineNetworkInterfaceReference()
                                        {
                                            Id = new ResourceIdentifier(nic.Id),
                                            DeleteOption = ComputeDeleteOption.Delete,
                                            Primary = true
                                        } // NIC
                                    }
                                },
                                StorageProfile = new VirtualMachineStorageProfile()
                                {
                                    ImageReference = imageRef,
                                    OSDisk = new VirtualMachineOSDisk(DiskCreateOptionType.FromImage)
                                    {
                                        OSType = SupportedOperatingSystemType.Windows,
                                        Caching = CachingType.ReadOnly,
                                        DeleteOption = DiskDeleteOptionType.Delete,
                                        DiffDiskSettings = new DiffDiskSettings()
                                        {
                                            Option = DiffDiskOption.Local
                                        }
                                    }
                                },
                                OSProfile = new VirtualMachineOSProfile()
                                {
                                    AdminUsername = localAdminName,
                                    AdminPassword = localAdminPassword,
                                    ComputerName = vmName
                                }
                            };
                        }
                    }
                }
                else if (isZonePlaced && !isSnapShot)
                {
                    if (!isSnapShot)
                    {
                        // Zone-placed, image-based VMs get a managed OS disk with read-write
                        // caching and the storage type mapped at the top, placed in the computed
                        // zone.
                        if (useDefaultDisk)
                        {
                            virtualMachineData = new VirtualMachineData(((IHasParent<INetwork>)subnet).Parent.RegionName)
                            {
                                SecurityProfile = secureSettings,
                                LicenseType = isLicenseTypeClient ? "Windows_Client" : "Windows_Server",
                                HardwareProfile = new VirtualMachineHardwareProfile()
                                {
                                    VmSize = vmSize.Value,
                                },
                                AdditionalCapabilities = new AdditionalCapabilities(),
                                NetworkProfile = new VirtualMachineNetworkProfile()
                                {
                                    NetworkInterfaces =
                                    {
                                        new VirtualMachineNetworkInterfaceReference()
                                        {
                                            Id = new ResourceIdentifier(nic.Id),
                                            DeleteOption = ComputeDeleteOption.Delete,
                                            Primary = true
                                        } // NIC
                                    }
                                },
                                StorageProfile = new VirtualMachineStorageProfile()
                                {
                                    ImageReference = imageRef,
                                    OSDisk = new VirtualMachineOSDisk(DiskCreateOptionType.FromImage)
                                    {
                                        OSType = SupportedOperatingSystemType.Windows,
                                        Caching = CachingType.ReadWrite,
                                        DeleteOption = DiskDeleteOptionType.Delete,
                                        ManagedDisk = new VirtualMachineManagedDisk()
                                        {
                                            StorageAccountType = storageTypeEnum
                                        }
                                    }
                                },
                                OSProfile = new VirtualMachineOSProfile()
                                {
                                    AdminUsername = localAdminName,
                                    AdminPassword = localAdminPassword,
                                    ComputerName = vmName
                                }
                            };
                            virtualMachineData.Zones.Insert(0, av.Value);
                        }
                        else
                        {
                            virtualMachineData = new VirtualMachineData(((IHasParent<INetwork>)subnet).Parent.RegionName)
                            {
                                SecurityProfile = secureSettings,
                                LicenseType = isLicenseTypeClient ? "Windows_Client" : "Windows_Server",
                                HardwareProfile = new VirtualMachineHardwareProfile()
                                {
                                    VmSize = vmSize.Value,
                                },
                                AdditionalCapabilities = new AdditionalCapabilities(),
                                NetworkProfile = new VirtualMachineNetworkProfile()
                                {
                                    NetworkInterfaces =
                                    {
                                        new VirtualMachineNetworkInterfaceReference()
                                        {
                                            Id = new ResourceIdentifier(nic.Id),
                                            DeleteOption = ComputeDeleteOption.Delete,
                                            Primary = true
                                        } // NIC
                                    }
                                },
                                StorageProfile = new VirtualMachineStorageProfile()
                                {
                                    ImageReference = imageRef,
                                    OSDisk = new VirtualMachineOSDisk(DiskCreateOptionType.FromImage)
                                    {
                                        OSType = SupportedOperatingSystemType.Windows,
                                        Caching = CachingType.ReadWrite,
                                        DeleteOption = DiskDeleteOptionType.Delete,
                                        ManagedDisk = new VirtualMachineManagedDisk()
                                        {
                                            StorageAccountType = storageTypeEnum
                                        }
                                    }
                                },
                                OSProfile = new VirtualMachineOSProfile()
                                {
                                    AdminUsername = localAdminName,
                                    AdminPassword = localAdminPassword,
                                    ComputerName = vmName
                                }
                            };
                            virtualMachineData.Zones.Insert(0, av.Value);
                        }
                    }
                }
                else if (isSnapShot)
                {
                    // Snapshot path. The snapshot is copied into a new managed disk, and the NIC
                    // is shut off with a deny-all NSG. A VM is created on the attached disk,
                    // generalized and renamed by the script, and then stopped. The NSG is removed,
                    // the VM is started again, and the flow continues with the shared steps.
                    WVD.Log.Info(vmName + ": Building OS Disk " + appendStr);

                    // The disk SKU is built straight from the fluent storage type's string value,
                    // not from storageTypeEnum.
                    var diskSku = new DiskSku()
                    {
                        Name = new DiskStorageAccountType(storageType.Value)
                    };

                    var creationData = new DiskCreationData(DiskCreateOption.Copy)
                    {
                        SourceResourceId = new ResourceIdentifier(SnapShotObj.Id)
                    };

                    // A diskSizeInGb of 0 keeps the snapshot size. For example, 0 with a 128 GB
                    // snapshot gives 128, and 256 gives 256.
                    var added = new ManagedDiskData((AzureLocation)((IHasParent<INetwork>)subnet).Parent.RegionName)
                    {
                        CreationData = creationData,
                        Sku = diskSku,
                        DiskSizeGB = (diskSizeInGb != 0) ? diskSizeInGb : SnapShotObj.SizeInGB
                    };

                    // The new GUID suffix keeps repeated builds of the same VM name from clashing
                    // on the disk name. WaitUntil.Completed returns only once the copy exists.
                    var managedDiskOperation = await getRGResult.Value.GetManagedDisks().CreateOrUpdateAsync(
                                WaitUntil.Completed,
                                string.Format("{0}_OsDisk_{1}", vmName, Guid.NewGuid()),
                                added
                     );

                    // Tags are applied in a second call after the disk is created.
                    await managedDiskOperation.Value.SetTagsAsync(deploymentTags);

                    // The VM's security type follows the copied disk. A TrustedLaunch disk gets
                    // trusted launch with secure boot and vTPM, and any other disk gets no
                    // security profile, whatever enableSecureBoot says.
                    SecurityProfile secureSettingsDisk = managedDiskOperation.Value.Data.SecurityProfile?.SecurityType == DiskSecurityType.TrustedLaunch ?
                        new SecurityProfile
                        {
                            SecurityType = SecurityType.TrustedLaunch,
                            UefiSettings = new UefiSettings
                            {
                                IsSecureBootEnabled = true,
                                IsVirtualTpmEnabled = true
                            }
                        }
                    : null;

                    WVD.Log.Info(vmName + ": Building NSG " + appendStr);
                    // A temporary NSG, "<vmName>_nsg", in the network's region.
                    var nsgData = new NetworkSecurityGroupData()
                    {
                        Location = ((IHasParent<INetwork>)subnet).Parent.RegionName
                    };

                    var nsg = await getRGResult.Value.GetNetworkSecurityGroups().CreateOrUpdateAsync(WaitUntil.Completed, vmName + "_nsg", nsgData);

                    // outbound
                    var securityRulesOut = nsg.Value.GetSecurityRules();
                    // Deny-all at priority 100 takes precedence over the built-in allow rules,
                    // which carry higher priority numbers, so no outbound traffic passes while the
                    // copied system is generalized and renamed.
                    await securityRulesOut.CreateOrUpdateAsync(WaitUntil.Completed, "Deny-All-O",
                                            new SecurityRuleData
                                            {
                                                Id = new ResourceIdentifier("O-100"),
                                                Priority = 100,
                                                Protocol = SecurityRuleProtocol.Asterisk,
                                                Direction = SecurityRuleDirection.Outbound,
                                                SourceAddressPrefix = "*",
                                                DestinationAddressPrefix = "*",
                                                DestinationPortRange = "*",
                                                SourcePortRange = "*",
                                                Access = SecurityRuleAccess.Deny
                                            });
                    // inbound
                    var securityRulesIn = nsg.Value.GetSecurityRules();
                    // The matching inbound deny-all rule, so the NSG blocks traffic in both
                    // directions.
                    await securityRulesIn.CreateOrUpdateAsync(WaitUntil.Completed, "Deny-All-I",
                                            new SecurityRuleData
                                            {
                                                Id = new ResourceIdentifier("I-100"),
                                                Priority = 100,
                                                Protocol = SecurityRuleProtocol.Asterisk,
                                                Direction = SecurityRuleDirection.Inbound,
                                                SourceAddressPrefix = "*",
                                                DestinationAddressPrefix = "*",
                                                DestinationPortRange = "*",
                                                SourcePortRange = "*",
                                                Access = SecurityRuleAccess.Deny
                                            });

                    WVD.Log.Info(vmName + ": Attaching NSG " + appendStr);

                    var nicx = await azure.NetworkInterfaces.GetByIdAsync(nic.Id);
                    // Attaches the NSG to the NIC. The NSG is fetched through the fluent API using
                    // the id that the ARM call returned.
                    var update = nic.Update();
                    await update
                        .WithExistingNetworkSecurityGroup(await azure.NetworkSecurityGroups.GetByIdAsync(nsg.Value.Id.ToString()))
                        .ApplyAsync();

                    // The copied disk is attached rather than created from an image. For that
                    // reason there is no OS profile, admin account or computer name, and the OS
                    // type is read from the disk. No zone, availability set, tags or second NIC is
                    // set in this definition.
                    var value = new VirtualMachineData(((IHasParent<INetwork>)subnet).Parent.RegionName)
                    {
                        HardwareProfile = new VirtualMachineHardwareProfile()
                        {
                            VmSize = vmSize.Value,
                        },
                        LicenseType = isLicenseTypeClient ? "Windows_Client" : "Windows_Server",
                        Location = ((IHasParent<INetwork>)subnet).Parent.RegionName,
                        SecurityProfile = secureSettingsDisk,
                        StorageProfile = new VirtualMachineStorageProfile()
                        {
                            OSDisk = new VirtualMachineOSDisk(DiskCreateOptionType.Attach)
                            {
                                ManagedDisk = new VirtualMachineManagedDisk()
                                {
                                    Id = managedDiskOperation.Value.Id
                                },
                                OSType = managedDiskOperation.Value.Data.OSType
                            }
                        },
                        NetworkProfile = new VirtualMachineNetworkProfile()
                        {
                            NetworkInterfaces =
                            {
                                new VirtualMachineNetworkInterfaceReference()
                                {
                                    Id = new ResourceIdentifier(nic.Id),
                                    DeleteOption = ComputeDeleteOption.Delete,
                                    Primary = true
                                } // NIC
                            }
                        }
                    };

                    WVD.Log.Info(vmName + ": Creating vm " + appendStr);
                    // Creates the VM and waits for completion. A null vmName becomes an empty
                    // name.
                    var vmx = await getRGResult.Value.GetVirtualMachines().CreateOrUpdateAsync(WaitUntil.Completed, vmName ?? "", value);
                    // Re-read through the fluent API for Run Command, power-state polling and
                    // start or stop.
                    vm = await azure.VirtualMachines.GetByIdAsync(vmx.Value.Id.ToString());

                    WVD.Log.Info(vmName + ": Generalizing vm " + appendStr);
                    // The image-processing script beside the executable is used. A variant whose
                    // file name carries the signed-in directory's friendly name takes precedence
                    // when that file exists.
                    var changePath = AppDomain.CurrentDomain.BaseDirectory + @"\SYDELIX-WVD-Image-Processing.v31.ps1";
                    if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + @"\SYDELIX-WVD-Image-Processing." + MainWindow.DataContextBinding.AuthAzureAdFriendlyName + ".v31.ps1"))
                    {
                        changePath = AppDomain.CurrentDomain.BaseDirectory + @"\SYDELIX-WVD-Image-Processing." + MainWindow.DataContextBinding.AuthAzureAdFriendlyName + ".v31.ps1";

                        WVD.Log.Info(vmName + ": Using alternative script: " + changePath);
                    }

                    // The script's lines are sent as a PowerShell Run Command. In Generalize mode
                    // it receives the admin name, the password passed through Tools.EncodeTo64,
                    // and the new computer name.
                    var asResponse = File.ReadAllLines(changePath);
                    var runCmdInput = new RunCommandInput
                    {
                        CommandId = "RunPowerShellScript",
                        Script = new List<string>(asResponse),
                        Parameters = new List<RunCommandInputParameter>
                        {
                            new RunCommandInputParameter("-Mode", "Generalize"),
                            new RunCommandInputParameter("-LocalAdminName", localAdminName),
                            new RunCommandInputParameter("-LocalAdminPassword", Tools.EncodeTo64(localAdminPassword)),
                            new RunCommandInputParameter("-ComputerNewname", vmName)
                        }
                    };

                    // A status counts as an error only when its code contains "/stderr/" in any
                    // letter case and its message is not empty. Output on other streams is
                    // ignored.
                    foreach (var x in (await vm.RunCommandAsync(runCmdInput)).Value)
                    {
                        if (x.Code.ToLower().Contains("/StdErr/".ToLower()) && !string.IsNullOrEmpty(x.Message?.Replace("{", "[").Replace("}", "]")))
                        {
                            WVD.Log.Error(vmName + ": An error occurred running the customization script: " + x.Message);
                            errorOccurrd = true;
                        }
                    }

                    // On a script error the VM, disk, NIC and NSG are left in place. The log
                    // message tells the user to remove them.
                    if (errorOccurrd == true)
                    {
                        WVD.Log.Error(vmName + ": The vm is running but maybe not accessible as a WVD session host. Keep in mind to remove the vm, disk, nic to avoid additional costs");
                        App.WvdMainForm.ViewBackGroundProcessesSub(logGuid);
                        return null;
                    }

                    // Generalizing ends with the guest shutting itself down. Polling every 5
                    // seconds waits for Stopped before the VM is started again; a guest that has
                    // not stopped within 60 minutes, e.g. after a failed sysprep, fails the build.
                    DateTime powerOffDeadline = DateTime.UtcNow.AddMinutes(60);
                    while (vm.PowerState != PowerState.Stopped)
                    {
                        if (DateTime.UtcNow > powerOffDeadline)
                            throw new Exception("The vm did not power off after generalizing");
                        WVD.Log.Info(vmName + ": Waiting for the vm (power off)");
                        await vm.RefreshAsync();
                        await Task.Delay(5000);
                    }

                    // The VM is started again after the guest powered itself off, so the rename
                    // can run.
                    WVD.Log.Info(vmName + ": Starting vm " + appendStr);
                    await vm.StartAsync();

                    WVD.Log.Info(vmName + ": Renaming vm " + appendStr);
                    // Reset so that only errors from the rename run decide the next check.
                    errorOccurrd = false;
                    asResponse = File.ReadAllLines(changePath);
                    // RenameComputer mode receives only the new computer name.
                    runCmdInput = new RunCommandInput
                    {
                        CommandId = "RunPowerShellScript",
                        Script = new List<string>(asResponse),
                        Parameters = new List<RunCommandInputParameter>
                        {
                            new RunCommandInputParameter("-Mode", "RenameComputer"),
                            new RunCommandInputParameter("-ComputerNewname", vmName)
                        }
                    };

                    foreach (var x in (await vm.RunCommandAsync(runCmdInput)).Value)
                    {
                        if (x.Code.ToLower().Contains("/StdErr/".ToLower()) && !string.IsNullOrEmpty(x.Message?.Replace("{", "[").Replace("}", "]")))
                        {
                            WVD.Log.Error(vmName + ": An error occurred running the customization script: " + x.Message);
                            errorOccurrd = true;
                        }
                    }

                    if (errorOccurrd == true)
                    {
                        WVD.Log.Error(vmName + ": The vm is running but maybe not accessible as a WVD session host. Keep in mind to remove the vm, disk, nic to avoid additional costs");
                        App.WvdMainForm.ViewBackGroundProcessesSub(logGuid);
                        return null;
                    }

                    WVD.Log.Info(vmName + ": Stopping vm " + appendStr);
                    // Stopped before the NSG is detached and deleted.
                    await vm.PowerOffAsync();

                    WVD.Log.Info(vmName + ": Removing NSG " + appendStr);
                    // Switches to the NIC object read before the NSG was attached and applies an
                    // update that removes the NSG reference.
                    nic = nicx;
                    await nic.Update().WithoutNetworkSecurityGroup().ApplyAsync();

                    WVD.Log.Info(vmName + ": Deleting NSG " + appendStr);
                    // The NSG can be deleted only after the NIC no longer references it, which is
                    // why detaching comes first.
                    await nsg.Value.DeleteAsync(WaitUntil.Completed);

                    WVD.Log.Info(vmName + ": Starting vm " + appendStr);
                    // After this start the snapshot-based VM skips the next block and goes
                    // straight to the shared steps.
                    await vm.StartAsync();
                }
                else
                {
                    // Non-zone, image-based VMs get a managed OS disk with read-write caching and
                    // no zone. An availability set may be attached below.
                    if (useDefaultDisk)
                    {
                        virtualMachineData = new VirtualMachineData(((IHasParent<INetwork>)subnet).Parent.RegionName)
                        {
                            SecurityProfile = secureSettings,
                            LicenseType = isLicenseTypeClient ? "Windows_Client" : "Windows_Server",
                            HardwareProfile = new VirtualMachineHardwareProfile()
                            {
                                VmSize = vmSize.Value,
                            },
                            AdditionalCapabilities = new AdditionalCapabilities(),
                            NetworkProfile = new VirtualMachineNetworkProfile()
                            {
                                NetworkInterfaces =
                                {
                                    new VirtualMachineNetworkInterfaceReference()
                                    {
                                        Id = new ResourceIdentifier(nic.Id),
                                        DeleteOption = ComputeDeleteOption.Delete,
                                        Primary = true
                                    } // NIC
                                }
                            },
                            StorageProfile = new VirtualMachineStorageProfile()
                            {
                                ImageReference = imageRef,
                                OSDisk = new VirtualMachineOSDisk(DiskCreateOptionType.FromImage)
                                {
                                    OSType = SupportedOperatingSystemType.Windows,
                                    Caching = CachingType.ReadWrite,
                                    DeleteOption = DiskDeleteOptionType.Delete,
                                    ManagedDisk = new VirtualMachineManagedDisk()
                                    {
                                        StorageAccountType = storageTypeEnum
                                    }
                                }
                            },
                            OSProfile = new VirtualMachineOSProfile()
                            {
                                AdminUsername = localAdminName,
                                AdminPassword = localAdminPassword,
                                ComputerName = vmName
                            }
                        };
                    }
                    else
                    {
                        virtualMachineData = new VirtualMachineData(((IHasParent<INetwork>)subnet).Parent.RegionName)
                        {
                            SecurityProfile = secureSettings,
                            LicenseType = isLicenseTypeClient ? "Windows_Client" : "Windows_Server",
                            HardwareProfile = new VirtualMachineHardwareProfile()
                            {
                                VmSize = vmSize.Value,
                            },
                            AdditionalCapabilities = new AdditionalCapabilities(),
                            NetworkProfile = new VirtualMachineNetworkProfile()
                            {
                                NetworkInterfaces =
                                {
                                    new VirtualMachineNetworkInterfaceReference()
                                    {
                                        Id = new ResourceIdentifier(nic.Id),
                                        DeleteOption = ComputeDeleteOption.Delete,
                                        Primary = true
                                    } // NIC
                                }
                            },
                            StorageProfile = new VirtualMachineStorageProfile()
                            {
                                ImageReference = imageRef,
                                OSDisk = new VirtualMachineOSDisk(DiskCreateOptionType.FromImage)
                                {
                                    OSType = SupportedOperatingSystemType.Windows,
                                    Caching = CachingType.ReadWrite,
                                    DeleteOption = DiskDeleteOptionType.Delete,
                                    ManagedDisk = new VirtualMachineManagedDisk()
                                    {
                                        StorageAccountType = storageTypeEnum
                                    }
                                }
                            },
                            OSProfile = new VirtualMachineOSProfile()
                            {
                                AdminUsername = localAdminName,
                                AdminPassword = localAdminPassword,
                                ComputerName = vmName
                            }
                        };
                    }
                }

                // Build Managed only
                if (!isSnapShot)
                {
                    // Only image-based definitions reach this block, because the snapshot VM
                    // already exists. A zone-placed VM never gets an availability set, since its
                    // avSet only named the zone.
                    if (!isZonePlaced)
                    {
                        if (!string.IsNullOrEmpty(avSet?.Name))
                            virtualMachineData.AvailabilitySetId = new ResourceIdentifier(avSet.Id);
                    }

                    // A non-zero size overrides the image's OS disk size. The join script is then
                    // told to expand the partition.
                    if (diskSizeInGb != 0)
                        virtualMachineData.StorageProfile.OSDisk.DiskSizeGB = diskSizeInGb;

                    if (!string.IsNullOrEmpty(vaultKeyUrl) && !string.IsNullOrEmpty(vaultId) && !isSnapShot)
                    {
                        WVD.Log.Info(vmName + ": Adding secret to key vault for an Azure encrypted disk (end-2-end)");
                        var vault = await azure.Vaults.GetByIdAsync(vaultId);
                        // Aes.Create generates a fresh random key, which serves as the disk's
                        // encryption key.
                        byte[] bek = Aes.Create().Key;
                        var key = await vault.Keys.GetByNameAndVersionAsync(vaultKeyUrl.Split('/')[4], vaultKeyUrl.Split('/')[5]);
                        // The disk key is wrapped by the vault key with RSA-OAEP, so the vault
                        // stores only the wrapped form.
                        byte[] wrappedBek = await key.WrapKeyAsync(JsonWebKeyEncryptionAlgorithm.RSAOAEP, bek);

                        // The secret is named after the VM and holds the wrapped key in base64.
                        // Its tags describe the volume and point to the key-encryption key.
                        var secret = await vault.Secrets
                            .Define(vmName)
                            .WithValue(Convert.ToBase64String(wrappedBek))
                            .WithContentType("Wrapped BEK")
                            .WithTags(new Dictionary<string, string>
                            {
                                ["DiskEncryptionKeyFileName"] = vmName,
                                ["VolumeLetter"] = "C:\\",
                                ["VolumeLabel"] = "Windows",
                                ["MachineName"] = vmName,
                                ["DiskEncryptionKeyEncryptionKeyURL"] = vaultKeyUrl,
                                ["DiskEncryptionKeyEncryptionAlgorithm"] = "RSA-OAEP"
                            })
                            .CreateAsync();

                        // The OS disk's encryption settings reference both the new secret and the
                        // key-encryption key in the same vault.
                        virtualMachineData.StorageProfile.OSDisk.EncryptionSettings = new DiskEncryptionSettings
                        {
                            DiskEncryptionKey = new KeyVaultSecretReference(new Uri(secret.Id), new WritableSubResource())
                            {
                                SourceVaultId = new ResourceIdentifier(vaultId)
                            },
                            KeyEncryptionKey = new KeyVaultKeyReference(new Uri(vaultKeyUrl), new WritableSubResource())
                            {
                                SourceVaultId = new ResourceIdentifier(vaultId)
                            },
                            Enabled = true
                        };
                    }

                    // A system-assigned identity is added whenever the VM joins Azure AD or
                    // registers in Mem. Registering in Mem without aadOnly gets the identity but
                    // no login extension.
                    if (aadOnly || registerMem)
                        virtualMachineData.Identity = new ManagedServiceIdentity(ManagedServiceIdentityType.SystemAssigned);

                    // The try surrounds only the final VM definition and its creation, so the
                    // capacity handling below applies to this step alone.
                    try
                    {
                        foreach (var tag in deploymentTags)
                            virtualMachineData.Tags.Add(tag.Key, tag.Value);

                        // The second NIC is attached as non-primary and is deleted together with
                        // the VM.
                        if (nic2 != null)
                        {
                            virtualMachineData.NetworkProfile.NetworkInterfaces.Add(new VirtualMachineNetworkInterfaceReference()
                            {
                                Id = new ResourceIdentifier(nic2.Id),
                                DeleteOption = ComputeDeleteOption.Delete,
                                Primary = false
                            });
                        }

                        // Hibernation is also requested at creation time. After a successful join
                        // it is set again on a deallocated VM.
                        if (enableHibernation)
                            virtualMachineData.AdditionalCapabilities.HibernationEnabled = true;

                        // Waits until the VM exists, then re-reads it through the fluent API that
                        // the later steps use.
                        var vmValue = await getRGResult.Value.GetVirtualMachines().CreateOrUpdateAsync(WaitUntil.Completed, vmName, virtualMachineData);
                        vm = await azure.VirtualMachines.GetByIdAsync(vmValue.Value.Id.ToString());
                    }
                    catch (Exception ex)
                    {
                        // Only the capacity error is recognized, by its message text. Every other
                        // error is rethrown to the outer catch, which returns null.
                        if (!ex.Message.Contains("We do not have sufficient capacity for the requested VM"))
                            throw;

                        WVD.Log.Error(vmName + ": Error while creating the VM - not enough resources in Azure. Rolling back disk, network and VM\n" + ex.Message);
                        // Rollback. The OS disk id is remembered before the VM is deleted, except
                        // for ephemeral disks, which are not managed disks. Then the VM, both NICs
                        // and that disk are deleted.
                        var failedVm = await azure.VirtualMachines.GetByResourceGroupAsync(resourceGroup.Name, vmName);
                        string osDiskId = "";
                        if (storageType.Value != StorageAccountTypeEphemeral.Ephemeral.Value)
                            osDiskId = failedVm.OSDiskId;

                        await azure.VirtualMachines.DeleteByIdAsync(failedVm.Id);
                        await azure.NetworkInterfaces.DeleteByIdAsync(nic.Id);
                        if (nic2 != null)
                            await azure.NetworkInterfaces.DeleteByIdAsync(nic2.Id);
                        if (!string.IsNullOrEmpty(osDiskId))
                            await azure.Disks.DeleteByIdAsync(osDiskId);

                        // In the retry call this returns null, so the method retries at most once.
                        if (retryMode)
                        {
                            App.WvdMainForm.ViewBackGroundProcessesSub(logGuid);
                            return null;
                        }

                        // let's try again
                        var result = new Regex(@"(?<=\')(.*?)(?=\')").Matches(ex.Message);
                        // The regex matches every text between two quote characters, including
                        // text between a closing and the next opening quote. Walking from the last
                        // match to the first and overwriting keeps the earliest match that
                        // contains "_". For example, "'Standard_A_1' ... 'Standard_B_2'" gives
                        // Standard_A_1.
                        string sizeName = "";
                        for (int k = result.Count - 1; k > -1; k--)
                            if (result[k].Value.Contains("_"))
                                sizeName = result[k].Value;

                        WVD.Log.Warning(vmName + ": Doing one retry with another VM-Size: " + sizeName);
                        // The background entry is removed here because the recursive call
                        // registers its own.
                        App.WvdMainForm.ViewBackGroundProcessesSub(logGuid);

                        // Repeats the whole build with the size taken from the error message and
                        // retryMode set to true. The NICs are created anew because the rollback
                        // deleted them.
                        return await CreateVmFromImageAsync(vmName, imageObj, resourceGroup, subnet, localAdminName, localAdminPassword, storageType,
                            VirtualMachineSizeTypes.Parse(sizeName),
                            domainJoinUserName, domainJoinUserPassword, domainJoinOu, domainFqdn, wvdRegistrationKey: wvdRegistrationKey,
                            secondNicSubnet: secondNicSubnet, isLicenseTypeClient: isLicenseTypeClient, diskSizeInGb: diskSizeInGb, avSet: avSet,
                            deploymentTagsClass: deploymentTagsClass, asgIds: asgIds, isNetworkAccelerated: isNetworkAccelerated, aadOnly: aadOnly, downloadAgent: downloadAgent,
                            registerMem: registerMem, enableSecureBoot: enableSecureBoot, enableHibernation: enableHibernation, lbpoolIds: lbpoolIds,
                            logAnalyticsWorspaceId: logAnalyticsWorspaceId, logAnalyticsWorspaceKey: logAnalyticsWorspaceKey,
                            logSepagoAnalyticsWorspaceId: logSepagoAnalyticsWorspaceId, logSepagoAnalyticsWorspaceKey: logSepagoAnalyticsWorspaceKey, sepagoLicense: sepagoLicense,
                            vaultId: vaultId, vaultKeyUrl: vaultKeyUrl, retryMode: true);
                    }
                } // !isSnapShot

                // Shared part
                if (!string.IsNullOrEmpty(asgIds) || !string.IsNullOrEmpty(lbpoolIds))
                {
                    // The shared steps run for both the image path and the snapshot path. The
                    // nulls are replaced so that Split can be called below.
                    try
                    {
                        if (asgIds == null)
                            asgIds = "";
                        if (lbpoolIds == null)
                            lbpoolIds = "";

                        // The subnet id is built from the primary IP configuration's network id
                        // plus "/subnets/" and the subnet name. The region comes from the VM.
                        var ipConfig = nic.PrimaryIPConfiguration;
                        string nicId = nic.Id;
                        string subnetId = ipConfig.GetNetwork().Id + "/subnets/" + ipConfig.SubnetName;
                        string nicRegion = vm.RegionName;

                        // The ids are separated by ';' and empty pieces are skipped. For example,
                        // "a1;;a2;" yields two ASG entries, {"id": "a1"} and {"id": "a2"}.
                        // Load-balancer pool ids are handled the same way.
                        string nicJson = "{\"enableAcceleratedNetworking\": " + isNetworkAccelerated.ToString().ToLower() + ",\"ipConfigurations\": [{\"name\": \"primary\", \"properties\": {\"subnet\": {\"id\": \"" + subnetId + "\"}, \"applicationSecurityGroups\": [";
                        foreach (string asgId in asgIds.Split(';'))
                        {
                            if (!string.IsNullOrEmpty(asgId.Trim(';')))
                                nicJson = nicJson + "{\"id\": \"" + asgId.Trim(';') + "\"},";
                        }
                        nicJson += "],";
                        nicJson += "\"loadBalancerBackendAddressPools\": [";
                        foreach (string lbpoolId in lbpoolIds.Split(';'))
                        {
                            if (!string.IsNullOrEmpty(lbpoolId.Trim(';')))
                                nicJson = nicJson + "{\"id\": \"" + lbpoolId.Trim(';') + "\"},";
                        }
                        nicJson += "]}";
                        nicJson += "}]}";

                        // The hand-built text is parsed into an object so it can travel as the
                        // generic resource's properties.
                        object nicProperties = JsonConvert.DeserializeObject(nicJson);

                        WVD.Log.Info(vmName + ": Assigning session host to ASG / LB Backend-Pools");
                        // The PUT replaces the NIC's properties with just this content. Settings
                        // not written here are not carried over, including the single IP
                        // configuration named "primary"; the deployment tags are sent again.
                        await azure.GenericResources.Inner.CreateOrUpdateByIdWithHttpMessagesAsync(nicId, "2020-05-01",
                            new GenericResourceInner(nicRegion, null, null, null, deploymentTags, null, nicProperties, null, null, null, null));
                    }
                    catch (Exception ex)
                    {
                        // A failed assignment is only logged as a warning, and the build
                        // continues.
                        WVD.Log.Warning(vmName + ": Couldn't find ASG or LB Backend-Pools to assign to the vm to. Message: " + ex.Message + "\n" + ex.StackTrace);
                    }
                }

                // Azure AD only, without Mem, adds the AADLoginForWindows extension with automatic
                // minor upgrades.
                if (aadOnly && !registerMem)
                {
                    WVD.Log.Info(vmName + ": VM created - Joining to Azure AD only");
                    await vm.Update()
                        .DefineNewExtension("AADLoginForWindows")
                        .WithPublisher("Microsoft.Azure.ActiveDirectory")
                        .WithType("AADLoginForWindows")
                        .WithVersion("1.0")
                        .WithMinorVersionAutoUpgrade()
                        .Attach()
                        .ApplyAsync();
                }

                // With Mem, the same extension type is installed under a different name and with
                // an mdmId public setting.
                if (aadOnly && registerMem)
                {
                    WVD.Log.Info(vmName + ": VM created - Joining to Azure AD only and Mem");
                    await vm.Update()
                        .DefineNewExtension("AADLoginForWindowsWithIntune")
                        .WithPublisher("Microsoft.Azure.ActiveDirectory")
                        .WithType("AADLoginForWindows")
                        .WithVersion("1.0")
                        .WithPublicSetting("mdmId", "0000000a-0000-0000-c000-000000000000")
                        .WithMinorVersionAutoUpgrade()
                        .Attach()
                        .ApplyAsync();
                }

                // Attestation is installed only for trusted-launch requests. A failure is logged
                // and does not stop the build.
                if (enableSecureBoot)
                {
                    try
                    {
                        WVD.Log.Info(vmName + ": VM created - installing GuestAttestation");
                        await vm.Update()
                            .DefineNewExtension("GuestAttestation")
                            .WithPublisher("Microsoft.Azure.Security.WindowsAttestation")
                            .WithType("GuestAttestation")
                            .WithVersion("1.0")
                            .WithPublicSetting("AttestationConfig", "{\"MaaSettings\":{\"maaEndpoint\":\"\",\"maaTenantName\":\"GuestAttestation\"},\"AscSettings\":{\"ascReportingEndpoint\":\"\",\"ascReportingFrequency\":\"\"},\"useCustomToken\":\"false\",\"disableAlerts\":\"false\"}")
                            .WithMinorVersionAutoUpgrade()
                            .Attach()
                            .ApplyAsync();
                    }
                    catch (Exception ex)
                    {
                        WVD.Log.Error(vmName + ": VM created - installing GuestAttestation failed: " + ex.Message);
                    }
                }

                // The monitoring agent is added only when both the workspace id and the key are
                // set. The key goes into the protected settings, not the public ones.
                if (!string.IsNullOrEmpty(logAnalyticsWorspaceId) && !string.IsNullOrEmpty(logAnalyticsWorspaceKey))
                {
                    WVD.Log.Info(vmName + ": Vm created - installing Microsoft Monitoring Agent");
                    await vm.Update()
                        .DefineNewExtension("MicrosoftMonitoringAgent")
                        .WithPublisher("Microsoft.EnterpriseCloud.Monitoring")
                        .WithType("MicrosoftMonitoringAgent")
                        .WithVersion("1.0")
                        .WithMinorVersionAutoUpgrade()
                        .WithPublicSetting("workspaceId", logAnalyticsWorspaceId)
                        .WithProtectedSetting("workspaceKey", logAnalyticsWorspaceKey)
                        .Attach()
                        .ApplyAsync();
                }

                // The second monitoring agent is installed by a script next to the executable. It
                // receives id, key and license joined by ';'. If the script file is missing, only
                // a warning is logged.
                if (!string.IsNullOrEmpty(logSepagoAnalyticsWorspaceId) && !string.IsNullOrEmpty(logSepagoAnalyticsWorspaceKey))
                {
                    WVD.Log.Info(vmName + ": Vm created - installing Sepago Monitoring Agent");
                    string sepagoScript = AppDomain.CurrentDomain.BaseDirectory + @"\InstallSepagoAzureMonitor4WVD.ps1";
                    if (File.Exists(sepagoScript))
                        await RunScriptOnVm(vm, null, sepagoScript, "WVD.AzureMonitor4WVD-sepago.log", logSepagoAnalyticsWorspaceId + ";" + logSepagoAnalyticsWorspaceKey + ";" + sepagoLicense);
                    else
                        WVD.Log.Warning(vmName + ": Script does not exist: " + sepagoScript);
                }

                WVD.Log.Info(vmName + ": Vm created - applying customizing");

                // The script file is chosen by the same rule as in the snapshot path: a variant
                // named after the directory's friendly name wins when it exists.
                var joinScriptPath = AppDomain.CurrentDomain.BaseDirectory + @"\SYDELIX-WVD-Image-Processing.v31.ps1";
                if (File.Exists(AppDomain.CurrentDomain.BaseDirectory + @"\SYDELIX-WVD-Image-Processing." + MainWindow.DataContextBinding.AuthAzureAdFriendlyName + ".v31.ps1"))
                {
                    joinScriptPath = AppDomain.CurrentDomain.BaseDirectory + @"\SYDELIX-WVD-Image-Processing." + MainWindow.DataContextBinding.AuthAzureAdFriendlyName + ".v31.ps1";

                    WVD.Log.Info(vmName + ": Using alternative script: " + joinScriptPath);
                }

                var joinScript = File.ReadAllLines(joinScriptPath);
                // In JoinDomain mode the domain credentials are passed through Tools.EncodeTo64,
                // and a null OU or FQDN becomes "". The flags are "1" or "0". ExpandPartition is
                // "1" when diskSizeInGb is non-zero, and MovePagefileToC is "1" when hibernation
                // is enabled.
                var joinCmdInput = new RunCommandInput
                {
                    CommandId = "RunPowerShellScript",
                    Script = new List<string>(joinScript),
                    Parameters = new List<RunCommandInputParameter>
                    {
                        new RunCommandInputParameter("-Mode", "JoinDomain"),
                        new RunCommandInputParameter("-DomainJoinUserName64", Tools.EncodeTo64(domainJoinUserName)),
                        new RunCommandInputParameter("-DomainJoinUserPassword64", Tools.EncodeTo64(domainJoinUserPassword)),
                        new RunCommandInputParameter("-DomainJoinOU", domainJoinOu ?? ""),
                        new RunCommandInputParameter("-DomainFqdn", domainFqdn ?? ""),
                        new RunCommandInputParameter("-WvdRegistrationKey", wvdRegistrationKey.Token),
                        new RunCommandInputParameter("-AadOnly", aadOnly ? "1" : "0"),
                        new RunCommandInputParameter("-DownloadNewestAgent", downloadAgent ? "1" : "0"),
                        new RunCommandInputParameter("-JoinMem", registerMem ? "1" : "0"),
                        new RunCommandInputParameter("-ExpandPartition", diskSizeInGb == 0 ? "0" : "1"),
                        new RunCommandInputParameter("-MovePagefileToC", enableHibernation ? "1" : "0")
                    }
                };

                // The same stderr rule as above applies. For image-based VMs the flag is still
                // false from its declaration, and for snapshot VMs it was cleared after the
                // rename.
                foreach (var status in (await vm.RunCommandAsync(joinCmdInput)).Value)
                {
                    if (status.Code.ToLower().Contains("/StdErr/".ToLower()) && !string.IsNullOrEmpty(status.Message?.Replace("{", "[").Replace("}", "]")))
                    {
                        WVD.Log.Error(vmName + ": An error occurred running the customization script: " + status.Message);
                        errorOccurrd = true;
                    }
                }

                // A failed join only logs an error. The VM is still returned and added to the
                // list.
                if (errorOccurrd)
                {
                    WVD.Log.Error(vmName + ": The vm is running but maybe not accessible as a WVD session host. Keep in mind to remove the vm to avoid additional costs");
                }
                else
                {
                    // Hibernation is set by deallocating the VM, patching HibernationEnabled and
                    // powering it on. If any of these steps fails, a warning is logged and the VM
                    // is powered on anyway, so it is not left deallocated.
                    if (enableHibernation)
                    {
                        var vmResource = await getRGResult.Value.GetVirtualMachineAsync(vmName);
                        WVD.Log.Info(vmName + ": Enabling hibernation mode");
                        try
                        {
                            WVD.Log.Info(vmName + ": Deallocate vm");
                            await vmResource.Value.DeallocateAsync(WaitUntil.Completed);

                            WVD.Log.Info(vmName + ": Patch vm");
                            await vmResource.Value.UpdateAsync(WaitUntil.Completed, new VirtualMachinePatch
                            {
                                AdditionalCapabilities = new AdditionalCapabilities
                                {
                                    HibernationEnabled = true
                                }
                            });

                            WVD.Log.Info(vmName + ": Start vm");
                            await vmResource.Value.PowerOnAsync(WaitUntil.Completed);
                        }
                        catch (Exception ex)
                        {
                            WVD.Log.Warning(vmName + ": Enabling hibernation mode failed: " + ex.Message);
                            WVD.Log.Info(vmName + ": Start vm");
                            await vmResource.Value.PowerOnAsync(WaitUntil.Completed);
                        }
                    }

                    // The message depends on whether a registration token was given, that is,
                    // whether AVD registration was requested.
                    if (string.IsNullOrEmpty(wvdRegistrationKey.Token))
                        WVD.Log.Info(vmName + ": Created. Please allow a few minutes to register to the domain");
                    else
                        WVD.Log.Info(vmName + ": Created. Please allow a few minutes to register to the domain and to AVD");
                }

                // On success the progress entry is closed, the VM is added to AzRes.Vms, and
                // WVD.BuildSchemaIncremental is called before the VM is returned.
                App.WvdMainForm.ViewBackGroundProcessesSub(logGuid);
                AzRes.Vms.Add(vm);
                WVD.BuildSchemaIncremental();
                return vm;
            }
            catch (Exception avE)
            {
                // Every exception ends here, including failed casts, the power-off timeout and SDK
                // errors. The caller only sees a null result and the log entry.
                WVD.Log.Error(vmName + ": Creation of a new vm from template failed: " + avE.Message);

                App.WvdMainForm.ViewBackGroundProcessesSub(logGuid);
                return null;
            }
        }
    }
}
