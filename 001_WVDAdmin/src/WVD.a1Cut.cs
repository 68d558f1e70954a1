/*
 * Creates an Azure virtual machine scale set from either a managed custom image or a compute
 * gallery image version, then finishes each instance with optional security groups, an optional
 * monitoring agent and a PowerShell customizing script. The method chooses one of eight fluent
 * definitions from three flags (ephemeral OS disk, zones, gallery image), then edits the
 * definition's inner model before sending the create request. The extension steps are separate
 * update requests, awaited one after another. Progress is shown in the main form while the method
 * runs and is removed on both success and failure. Failures are logged, and the method returns
 * null instead of throwing.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Azure.Management.Compute.Fluent.Models;
using Microsoft.Azure.Management.Compute.Fluent;
using System.Collections.Generic;
using Microsoft.Azure.Management.Network.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core.ResourceActions;

namespace WVDAdmin
{
    public partial class WVD
    {
        /// <summary>
        /// Returns the created scale set, or null if any step throws. imageObj must be an
        /// IVirtualMachineCustomImageDetail or a CustomGalleryImageVersionDetail. asgIds is a
        /// semicolon-separated list of application security group resource IDs. The registration
        /// info supplies both tag values and the token passed to the customizing script.
        /// </summary>
        public async static Task<IVirtualMachineScaleSet> AddScaleSetFromImage(
            string scaleSetName,
            VirtualMachineScaleSetSkuTypes vmSize,
            IResourceGroup resourceGroup,
            object imageObj,
            StorageAccountTypes storageType,
            string localAdminName,
            string localAdminPassword,
            DeploymentTagsClass deploymentTagsClass,
            string VirtualAvSetNameForZones,
            IAvailabilitySet avSet,
            string domainJoinUserName,
            string domainJoinUserPassword,
            string domainJoinOu,
            string domainFqdn,
            string aadTenantId,
            string logAnalyticsWorspaceId,
            string logAnalyticsWorspaceKey,
            bool isLicenseTypeClient,
            RegistrationInfo wvdRegistrationKey,
            ISubnet subnet,
            int instanceCount,
            bool CreateAmd,
            string asgIds
            )
        {
            // Declared outside the try so the catch block can remove the progress entry. If adding
            // the entry itself throws, the catch block is called with Guid.Empty.
            Guid progressId = Guid.Empty;
            try
            {
                // Create Progress message
                progressId = App.WvdMainForm.ViewBackGroundProcessesAdd(scaleSetName, "Creating scale set from image");

                // After the switch, exactly one of the two image references is set, and
                // isComputeGallery says which one. Every later branch reads only the matching
                // reference.
                string imageName = "";
                bool isComputeGallery = true;
                IVirtualMachineCustomImageDetail managedCustomImage = null;
                CustomGalleryImageVersionDetail computeGalleryCustomImage = null;

                // Matches on the simple name of the runtime type. Any other type falls to the
                // gallery case and is cast there. A failed cast throws InvalidCastException, which
                // the outer catch turns into a null result.
                switch (imageObj.GetType().Name)
                {
                    case "IVirtualMachineCustomImageDetail":
                        isComputeGallery = false;
                        managedCustomImage = (IVirtualMachineCustomImageDetail)imageObj;
                        imageName = managedCustomImage.Name;
                        break;
                    default:
                        isComputeGallery = true;
                        computeGalleryCustomImage = (CustomGalleryImageVersionDetail)imageObj;
                        imageName = computeGalleryCustomImage.CustomGalleryImageVersionObj.DisplayName;

                        break;
                }

                Log.Info(scaleSetName + ": Creating vm Scale Set from image");
                Log.Info(scaleSetName + ": Building Scale Set");

                // The null-conditional chain takes the resource ID of whichever image is set. The
                // subscription derived from it selects the authenticated Azure client, so the
                // scale set is created in the image's subscription.
                var subscriptionId = GetSubscriptionFromResourceId(managedCustomImage?.IVirtualMachineCustomImageObj?.Id ?? computeGalleryCustomImage?.CustomGalleryImageVersionObj?.GalleryImageVersion?.Id);
                var azure = await GetAzureAuthentication(subscriptionId);

                // Filled before any definition is built because every branch passes the same
                // dictionary to WithTags.
                Dictionary<string, string> tags = new Dictionary<string, string>();

                // AsTuple is evaluated twice, once for the null check and once for the loop. A
                // null deploymentTagsClass skips user tags entirely.
                if (deploymentTagsClass?.AsTuple() != null)
                {
                    foreach (var deploymentTag in deploymentTagsClass?.AsTuple())
                    {
                        // The non-short-circuit & still evaluates both checks. A pair is kept only
                        // when both its name and its value are non-empty.
                        if (!string.IsNullOrEmpty(deploymentTag.Item1) & !string.IsNullOrEmpty(deploymentTag.Item2))
                        {
                            try
                            {
                                // Adding a duplicate name throws ArgumentException, and the
                                // exception is swallowed. The first occurrence therefore wins: for
                                // example, with A=1 and then A=2, the tag is A=1.
                                tags.Add(deploymentTag.Item1, deploymentTag.Item2);
                            }
                            catch (Exception) { }
                        }
                    }
                }
                // The built-in tags are added in order inside one try. If a user tag already uses
                // one of these names, or wvdRegistrationKey is null, the remaining built-in tags
                // are skipped silently. Tags added before the failure stay.
                try
                {
                    if (!MainWindow.NoTags())
                    {
                        tags.Add("WVD.Create", "WVDAdmin");
                        tags.Add("WVD.Type", "ScaleSet");
                        tags.Add("WVD.Source", imageName);
                        // The expiry is written in the round-trip ("o") ISO 8601 format with a
                        // leading "#".
                        tags.Add("WVD.LastTokenValidTo", "#" + wvdRegistrationKey.ExpirationTime.ToString("o"));
                        // Joins tenant, tenant group and host pool names with backslashes, for
                        // example T\G\P.
                        tags.Add("WVD.Path", wvdRegistrationKey.TenantName +
                            "\\" +
                            wvdRegistrationKey.TenantGroupName +
                            "\\" +
                            wvdRegistrationKey.HostPoolName);
                    }
                }
                catch { }


                // Set the flag
                bool isZones = avSet?.Name == VirtualAvSetNameForZones;

                // Ephemeral is a pseudo storage type. It is compared by its string value, and in
                // the ephemeral branches it never reaches WithOSDiskStorageAccountType. It is
                // applied later through DiffDiskSettings instead.
                bool isEphemeral = storageType.Value == StorageAccountTypeEphemeral.Ephemeral.Value;

                IVirtualMachineScaleSet createdScaleSet;
                // The nesting is ephemeral, then zones, then gallery, giving eight definitions.
                // Gallery branches take the region from the subnet's network; managed-image
                // branches take it from the image. Zone branches spread instances over zones 1 to
                // 3. Non-ephemeral branches set the OS disk storage type and then call
                // WithOSDiskCaching a second time with ReadWrite, after ReadOnly. Ephemeral
                // branches keep ReadOnly caching, which ephemeral OS disks require. In every
                // branch, over-provisioning is off, so exactly instanceCount VMs are requested.
                // Turning off the single placement group lets the set grow past one placement
                // group's limit. Computer names start with the scale set name plus "-".
                var newScaleSetWithoutCreate =
                    isEphemeral
                    ? isZones
                        ? isComputeGallery
                            ? azure.VirtualMachineScaleSets
                                     .Define(scaleSetName)
                                     .WithRegion(subnet.Parent.Region)
                                     .WithExistingResourceGroup(resourceGroup)
                                     .WithSku(new VirtualMachineScaleSetSkuTypes(vmSize.Sku.Name, vmSize.Sku.Tier))
                                     .WithAdditionalCapabilities(new AdditionalCapabilities(false))
                                     .WithExistingPrimaryNetworkSubnet(subnet.Parent, subnet.Name)
                                     .WithoutPrimaryInternetFacingLoadBalancer()
                                     .WithoutPrimaryInternalLoadBalancer()
                                     .WithWindowsGalleryImageVersion(computeGalleryCustomImage.CustomGalleryImageVersionObj.GalleryImageVersion.Id)
                                     .WithAdminUsername(localAdminName)
                                     .WithAdminPassword(localAdminPassword)
                                     .WithoutVMAgent()
                                     .WithoutAutoUpdate()
                                     .WithAvailabilityZone(Microsoft.Azure.Management.ResourceManager.Fluent.Core.AvailabilityZoneId.Zone_1)
                                     .WithAvailabilityZone(Microsoft.Azure.Management.ResourceManager.Fluent.Core.AvailabilityZoneId.Zone_2)
                                     .WithAvailabilityZone(Microsoft.Azure.Management.ResourceManager.Fluent.Core.AvailabilityZoneId.Zone_3)
                                     .WithOverProvision(false)
                                     .WithCapacity(instanceCount)
                                     .WithOSDiskCaching(CachingTypes.ReadOnly) // https://learn.microsoft.com/en-us/dotnet/api/microsoft.azure.management.compute.fluent.models.cachingtypes?view=azure-dotnet
                                     .WithComputerNamePrefix(scaleSetName + "-")
                                     .WithoutSinglePlacementGroup()
                                     .WithTags(tags)
                                     .WithComputerNamePrefix(scaleSetName + "-")
                            : azure.VirtualMachineScaleSets
                                .Define(scaleSetName)
                                .WithRegion(managedCustomImage.IVirtualMachineCustomImageObj.Region)
                                .WithExistingResourceGroup(resourceGroup)
                                .WithSku(new VirtualMachineScaleSetSkuTypes(vmSize.Sku.Name, vmSize.Sku.Tier))
                                .WithAdditionalCapabilities(new AdditionalCapabilities(false))
                                .WithExistingPrimaryNetworkSubnet(subnet.Parent, subnet.Name)
                                .WithoutPrimaryInternetFacingLoadBalancer()
                                .WithoutPrimaryInternalLoadBalancer()
                                .WithWindowsCustomImage(managedCustomImage.IVirtualMachineCustomImageObj.Id)
                                .WithAdminUsername(localAdminName)
                                .WithAdminPassword(localAdminPassword)
                                .WithoutVMAgent()
                                .WithoutAutoUpdate()
                                .WithAvailabilityZone(Microsoft.Azure.Management.ResourceManager.Fluent.Core.AvailabilityZoneId.Zone_1)
                                .WithAvailabilityZone(Microsoft.Azure.Management.ResourceManager.Fluent.Core.AvailabilityZoneId.Zone_2)
                                .WithAvailabilityZone(Microsoft.Azure.Management.ResourceManager.Fluent.Core.AvailabilityZoneId.Zone_3)
                                .WithOverProvision(false)
                                .WithCapacity(instanceCount)
                                .WithOSDiskCaching(CachingTypes.ReadOnly) // https://learn.microsoft.com/en-us/dotnet/api/microsoft.azure.management.compute.fluent.models.cachingtypes?view=azure-dotnet
                                .WithComputerNamePrefix(scaleSetName + "-")
                                .WithoutSinglePlacementGroup()
                                .WithTags(tags)
                                .WithComputerNamePrefix(scaleSetName + "-")
                            : isComputeGallery
                                ? azure.VirtualMachineScaleSets
                                    .Define(scaleSetName)
                                    .WithRegion(subnet.Parent.Region)
                                    .WithExistingResourceGroup(resourceGroup)
                                    .WithSku(new VirtualMachineScaleSetSkuTypes(vmSize.Sku.Name, vmSize.Sku.Tier))
                                    .WithAdditionalCapabilities(new AdditionalCapabilities(false))
                                    .WithExistingPrimaryNetworkSubnet(subnet.Parent, subnet.Name)
                                    .WithoutPrimaryInternetFacingLoadBalancer()
                                    .WithoutPrimaryInternalLoadBalancer()
                                    .WithWindowsGalleryImageVersion(computeGalleryCustomImage.CustomGalleryImageVersionObj.GalleryImageVersion.Id)
                                    .WithAdminUsername(localAdminName)
                                    .WithAdminPassword(localAdminPassword)
                                    .WithoutVMAgent()
                                    .WithoutAutoUpdate()
                                    .WithOverProvision(false)
                                    .WithCapacity(instanceCount)
                                    .WithOSDiskCaching(CachingTypes.ReadOnly) // https://learn.microsoft.com/en-us/dotnet/api/microsoft.azure.management.compute.fluent.models.cachingtypes?view=azure-dotnet
                                    .WithComputerNamePrefix(scaleSetName + "-")
                                    .WithoutSinglePlacementGroup()
                                    .WithTags(tags)
                                    .WithComputerNamePrefix(scaleSetName + "-")
                                : azure.VirtualMachineScaleSets
                                    .Define(scaleSetName)
                                    .WithRegion(managedCustomImage.IVirtualMachineCustomImageObj.Region)
                                    .WithExistingResourceGroup(resourceGroup)
                                    .WithSku(new VirtualMachineScaleSetSkuTypes(vmSize.Sku.Name, vmSize.Sku.Tier))
                                    .WithAdditionalCapabilities(new AdditionalCapabilities(false))
                                    .WithExistingPrimaryNetworkSubnet(subnet.Parent, subnet.Name)
                                    .WithoutPrimaryInternetFacingLoadBalancer()
                                    .WithoutPrimaryInternalLoadBalancer()
                                    .WithWindowsCustomImage(managedCustomImage.IVirtualMachineCustomImageObj.Id)
                                    .WithAdminUsername(localAdminName)
                                    .WithAdminPassword(localAdminPassword)
                                    .WithoutVMAgent()
                                    .WithoutAutoUpdate()
                                    .WithOverProvision(false)
                                    .WithCapacity(instanceCount)
                                    .WithOSDiskCaching(CachingTypes.ReadOnly) // https://learn.microsoft.com/en-us/dotnet/api/microsoft.azure.management.compute.fluent.models.cachingtypes?view=azure-dotnet
                                    .WithComputerNamePrefix(scaleSetName + "-")
                                    .WithoutSinglePlacementGroup()
                                    .WithTags(tags)
                                    .WithComputerNamePrefix(scaleSetName + "-")
                    : isZones
                        ? isComputeGallery
                            ? azure.VirtualMachineScaleSets
                                 .Define(scaleSetName)
                                 .WithRegion(subnet.Parent.Region)
                                 .WithExistingResourceGroup(resourceGroup)
                                 .WithSku(new VirtualMachineScaleSetSkuTypes(vmSize.Sku.Name, vmSize.Sku.Tier))
                                 .WithAdditionalCapabilities(new AdditionalCapabilities(false))
                                 .WithExistingPrimaryNetworkSubnet(subnet.Parent, subnet.Name)
                                 .WithoutPrimaryInternetFacingLoadBalancer()
                                 .WithoutPrimaryInternalLoadBalancer()
                                 .WithWindowsGalleryImageVersion(computeGalleryCustomImage.CustomGalleryImageVersionObj.GalleryImageVersion.Id)
                                 .WithAdminUsername(localAdminName)
                                 .WithAdminPassword(localAdminPassword)
                                 .WithoutVMAgent()
                                 .WithoutAutoUpdate()
                                 .WithAvailabilityZone(Microsoft.Azure.Management.ResourceManager.Fluent.Core.AvailabilityZoneId.Zone_1)
                                 .WithAvailabilityZone(Microsoft.Azure.Management.ResourceManager.Fluent.Core.AvailabilityZoneId.Zone_2)
                                 .WithAvailabilityZone(Microsoft.Azure.Management.ResourceManager.Fluent.Core.AvailabilityZoneId.Zone_3)
                                 .WithOSDiskStorageAccountType(storageType)
                                 .WithOverProvision(false)
                                 .WithCapacity(instanceCount)
                                 .WithOSDiskCaching(CachingTypes.ReadOnly) // https://learn.microsoft.com/en-us/dotnet/api/microsoft.azure.management.compute.fluent.models.cachingtypes?view=azure-dotnet
                                 .WithComputerNamePrefix(scaleSetName + "-")
                                 .WithoutSinglePlacementGroup()
                                 .WithTags(tags)
                                 .WithOSDiskCaching(CachingTypes.ReadWrite)
                                 .WithComputerNamePrefix(scaleSetName + "-")
                            : azure.VirtualMachineScaleSets
                                .Define(scaleSetName)
                                .WithRegion(managedCustomImage.IVirtualMachineCustomImageObj.Region)
                                .WithExistingResourceGroup(resourceGroup)
                                .WithSku(new VirtualMachineScaleSetSkuTypes(vmSize.Sku.Name, vmSize.Sku.Tier))
                                .WithAdditionalCapabilities(new AdditionalCapabilities(false))
                                .WithExistingPrimaryNetworkSubnet(subnet.Parent, subnet.Name)
                                .WithoutPrimaryInternetFacingLoadBalancer()
                                .WithoutPrimaryInternalLoadBalancer()
                                .WithWindowsCustomImage(managedCustomImage.IVirtualMachineCustomImageObj.Id)
                                .WithAdminUsername(localAdminName)
                                .WithAdminPassword(localAdminPassword)
                                .WithoutVMAgent()
                                .WithoutAutoUpdate()
                                .WithAvailabilityZone(Microsoft.Azure.Management.ResourceManager.Fluent.Core.AvailabilityZoneId.Zone_1)
                                .WithAvailabilityZone(Microsoft.Azure.Management.ResourceManager.Fluent.Core.AvailabilityZoneId.Zone_2)
                                .WithAvailabilityZone(Microsoft.Azure.Management.ResourceManager.Fluent.Core.AvailabilityZoneId.Zone_3)
                                .WithOSDiskStorageAccountType(storageType)
                                .WithOverProvision(false)
                                .WithCapacity(instanceCount)
                                .WithOSDiskCaching(CachingTypes.ReadOnly) // https://learn.microsoft.com/en-us/dotnet/api/microsoft.azure.management.compute.fluent.models.cachingtypes?view=azure-dotnet
                                .WithComputerNamePrefix(scaleSetName + "-")
                                .WithoutSinglePlacementGroup()
                                .WithTags(tags)
                                .WithOSDiskCaching(CachingTypes.ReadWrite)
                                .WithComputerNamePrefix(scaleSetName + "-")
                            : isComputeGallery
                                ? azure.VirtualMachineScaleSets
                                    .Define(scaleSetName)
                                    .WithRegion(subnet.Parent.Region)
                                    .WithExistingResourceGroup(resourceGroup)
                                    .WithSku(new VirtualMachineScaleSetSkuTypes(vmSize.Sku.Name, vmSize.Sku.Tier))
                                    .WithAdditionalCapabilities(new AdditionalCapabilities(false))
                                    .WithExistingPrimaryNetworkSubnet(subnet.Parent, subnet.Name)
                                    .WithoutPrimaryInternetFacingLoadBalancer()
                                    .WithoutPrimaryInternalLoadBalancer()
                                    .WithWindowsGalleryImageVersion(computeGalleryCustomImage.CustomGalleryImageVersionObj.GalleryImageVersion.Id)
                                    .WithAdminUsername(localAdminName)
                                    .WithAdminPassword(localAdminPassword)
                                    .WithoutVMAgent()
                                    .WithoutAutoUpdate()
                                    .WithOSDiskStorageAccountType(storageType)
                                    .WithOverProvision(false)
                                    .WithCapacity(instanceCount)
                                    .WithOSDiskCaching(CachingTypes.ReadOnly) // https://learn.microsoft.com/en-us/dotnet/api/microsoft.azure.management.compute.fluent.models.cachingtypes?view=azure-dotnet
                                    .WithComputerNamePrefix(scaleSetName + "-")
                                    .WithoutSinglePlacementGroup()
                                    .WithTags(tags)
                                    .WithOSDiskCaching(CachingTypes.ReadWrite)
                                    .WithComputerNamePrefix(scaleSetName + "-")
                                : azure.VirtualMachineScaleSets
                                    .Define(scaleSetName)
                                    .WithRegion(managedCustomImage.IVirtualMachineCustomImageObj.Region)
                                    .WithExistingResourceGroup(resourceGroup)
                                    .WithSku(new VirtualMachineScaleSetSkuTypes(vmSize.Sku.Name, vmSize.Sku.Tier))
                                    .WithAdditionalCapabilities(new AdditionalCapabilities(false))
                                    .WithExistingPrimaryNetworkSubnet(subnet.Parent, subnet.Name)
                                    .WithoutPrimaryInternetFacingLoadBalancer()
                                    .WithoutPrimaryInternalLoadBalancer()
                                    .WithWindowsCustomImage(managedCustomImage.IVirtualMachineCustomImageObj.Id)
                                    .WithAdminUsername(localAdminName)
                                    .WithAdminPassword(localAdminPassword)
                                    .WithoutVMAgent()
                                    .WithoutAutoUpdate()
                                    .WithOSDiskStorageAccountType(storageType)
                                    .WithOverProvision(false)
                                    .WithCapacity(instanceCount)
                                    .WithOSDiskCaching(CachingTypes.ReadOnly) // https://learn.microsoft.com/en-us/dotnet/api/microsoft.azure.management.compute.fluent.models.cachingtypes?view=azure-dotnet
                                    .WithComputerNamePrefix(scaleSetName + "-")
                                    .WithoutSinglePlacementGroup()
                                    .WithTags(tags)
                                    .WithOSDiskCaching(CachingTypes.ReadWrite)
                                    .WithComputerNamePrefix(scaleSetName + "-");

                // The cast reaches the inner REST model, which the fluent definition stages do not
                // expose for the two settings below. Both edits must happen before CreateAsync so
                // they are part of the create request. If the definition is not this wrapper type,
                // the cast throws and the method returns null.
                var newScaleSetWrapper = (IndexableRefreshableWrapper<IVirtualMachineScaleSet, VirtualMachineScaleSetInner>)newScaleSetWithoutCreate;

                // Ephemeral OS disk on the local storage
                if (isEphemeral)
                {
                    // Local diff-disk settings place the OS disk on the VM host's local storage. A
                    // null placement leaves the placement to Azure's default.
                    newScaleSetWrapper.Inner.VirtualMachineProfile.StorageProfile.OsDisk.DiffDiskSettings = new DiffDiskSettings(DiffDiskOptions.Local, null);
                }

                // License type
                if (isLicenseTypeClient)
                {
                    // Windows_Client marks the instances as using Windows client licensing. When
                    // the flag is false, no license type is set.
                    newScaleSetWrapper.Inner.VirtualMachineProfile.LicenseType = "Windows_Client";
                }

                // The first request to Azure. If any later step throws, the scale set already
                // exists in Azure, but the method returns null and does not add it to
                // AzRes.ScaleSets.
                createdScaleSet = await newScaleSetWithoutCreate.CreateAsync();
                if (!string.IsNullOrEmpty(asgIds))
                {
                    try
                    {
                        Log.Info(scaleSetName + ": Assigning scale set to ASG");
                        // Empty entries from doubled or trailing separators are skipped. For
                        // example, "id1;id2;" yields id1 and id2 and one empty entry.
                        foreach (string asgId in asgIds.Split(';'))
                        {
                            if (!string.IsNullOrEmpty(asgId.Trim(';')))
                            {
                                // Each group is added in its own synchronous update. One failing
                                // lookup or update stops the loop and is only logged as a warning,
                                // so groups applied earlier stay assigned.
                                createdScaleSet.Update().WithExistingApplicationSecurityGroup(azure.ApplicationSecurityGroups.GetById(asgId)).Apply();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(scaleSetName + ": Couldn't find asg to assign to the vm. Message: " + ex.Message);
                    }
                }

                // The agent is installed only when both the workspace ID and the key are given.
                // The key goes into protected settings, so it is not part of the extension's
                // public configuration.
                if (!string.IsNullOrEmpty(logAnalyticsWorspaceId) && !string.IsNullOrEmpty(logAnalyticsWorspaceKey))
                {
                    Log.Info(scaleSetName + ": Vm created - installing Microsoft Monitoring Agent");
                    // Runs before the customizing extension because each update is awaited in
                    // turn. With minor-version auto upgrade, any 1.x version of the agent may be
                    // used.
                    await createdScaleSet.Update()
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

                // The customizing step always runs. It is pinned to version 1.9 of the script
                // extension without minor upgrades.
                Log.Info(scaleSetName + ": Vm created - applying customizing");

                // Calls a script that must already exist on the image, in JoinDomain mode, passing
                // the domain join account, OU, FQDN and the host pool registration token. All of
                // it goes in the protected commandToExecute setting, and the script output is
                // redirected to a log file under the Windows system logfiles folder.
                await createdScaleSet
                    .Update()
                    .DefineNewExtension("CustomScriptExtension")
                    .WithPublisher("Microsoft.Compute")
                    .WithType("CustomScriptExtension")
                    .WithVersion("1.9")
                    .WithoutMinorVersionAutoUpgrade()
                    .WithProtectedSetting("commandToExecute",
                        "powershell -ExecutionPolicy Unrestricted -File C:\\SYDELIX-WVD-PostCustomizing\\SYDELIX-WVD-Image-Processing.ps1 -Mode JoinDomain" +
                        " -DomainJoinUserName \"" + domainJoinUserName + "\"" +
                        " -DomainJoinUserPassword \"" + domainJoinUserPassword + "\"" +
                        " -DomainJoinOU \"" + domainJoinOu + "\"" +
                        " -DomainFqdn \"" + domainFqdn + "\"" +
                        " -WvdRegistrationKey \"" + wvdRegistrationKey.Token + "\"" +
                        " >%windir%\\system32\\logfiles\\WVD.PreCustomizing.log"
                    )
                    .Attach()
                    .ApplyAsync();

                // The extensions have been applied, but the domain join and the host pool
                // registration finish inside the VMs later. This message reflects that.
                Log.Info(scaleSetName + ": Created. Please allow a few minutes to register to the domain and to AVD");

                // Progress is removed here on success and in the catch block on failure, so the
                // entry is cleared on both paths.
                App.WvdMainForm.ViewBackGroundProcessesSub(progressId);

                // The cached list is updated before BuildSchemaIncremental is called.
                AzRes.ScaleSets.Add(createdScaleSet);

                BuildSchemaIncremental();

                return createdScaleSet;
            }
            catch (Exception ex)
            {
                // Every failure, including a bad image object, an authentication error, a rejected
                // definition or a failed extension update, ends here. Callers must check for a
                // null result rather than catch exceptions.
                Log.Error(scaleSetName + ": Creation of a new Scale Set from template failed: " + ex.Message);

                // Finish progress message
                App.WvdMainForm.ViewBackGroundProcessesSub(progressId);

                // Null is the only failure signal. The exception itself is reduced to its message
                // in the log.
                return null;
            }
        }
    }
}
