/*
 * Data holders for remote apps, remote desktops, session hosts, user sessions, managed users, user
 * messages and registration info, plus settings classes for image capture, VM rollout and scale
 * set updates. Each pool object builds TenantPath from TenantName and TenantGroupName and derives
 * its Uuid by lowercasing a slash-joined name path and passing it to GetMd5HashAsGuid, so the id
 * follows the names instead of being stored. Clone() returns a shallow MemberwiseClone, while
 * Clone(ref target) copies the listed properties onto an existing instance. Capture, Rollout and
 * UpdateScaleSet read and write the same per-user registry key (WVD.RegKeyPath plus
 * \Rollout\Default), so shared values such as ScriptPath written by one class are read by the
 * others; registry errors are logged as warnings instead of thrown.
 */
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Network.Fluent.Models;
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Web.Security;
using System.Windows;

namespace WVDAdmin
{
    public partial class WVD
    {
        public partial class RemoteApp
        {
            /// <summary>
            /// Overwrites the caller's existing RemoteApp property by property instead of creating
            /// a new object, so every other reference to that target sees the copied values at
            /// once.
            /// </summary>
            public void Clone(ref RemoteApp remoteApp)
            {
                remoteApp.TenantGroupName = TenantGroupName;
                remoteApp.TenantName = TenantName;
                remoteApp.HostPoolName = HostPoolName;
                remoteApp.AppGroupName = AppGroupName;
                remoteApp.FriendlyName = FriendlyName;
                remoteApp.Description = Description;
                remoteApp.FilePath = FilePath;
                remoteApp.FolderName = FolderName;
                remoteApp.CommandLineSetting = CommandLineSetting;
                remoteApp.IconIndex = IconIndex;
                remoteApp.IconPath = IconPath;
                remoteApp.RequiredCommandLine = RequiredCommandLine;
                remoteApp.ShowInWebFeed = ShowInWebFeed;
            }
        }

        /// <summary>
        /// One remote desktop entry inside an app group; its identity comes only from the tenant,
        /// host pool, app group and desktop names, not from any stored id.
        /// </summary>
        public class RemoteDesktop
        {
            public string TenantGroupName { get; set; }
            public string TenantName { get; set; }
            /// <summary>
            /// Tenant name comes first: TenantName "T1" and TenantGroupName "G" give "T1/G"; a null
            /// part is concatenated as an empty string, giving for example "T1/".
            /// </summary>
            public string TenantPath => TenantName + '/' + TenantGroupName;
            public string HostPoolName { get; set; }
            public string AppGroupName { get; set; }
            public string RemoteDesktopName { get; set; }
            public string FriendlyName { get; set; }
            public string Description { get; set; }
            public bool? ShowInWebFeed { get; set; }
            /// <summary>
            /// Recomputed on every read. With TenantPath "T1/G", pool "Pool", group "Apps" and
            /// desktop "Desk", the input is "t1/g/pool/apps/desk", so names that differ only in
            /// letter case yield the same input and therefore the same Uuid.
            /// </summary>
            public Guid Uuid => GetMd5HashAsGuid((TenantPath + '/' + HostPoolName + '/' + AppGroupName + '/' + RemoteDesktopName).ToLower());

            /// <summary>
            /// Shallow copy: string and nullable values are duplicated, and any reference-typed
            /// member would be shared with the original.
            /// </summary>
            public RemoteDesktop Clone() => (RemoteDesktop) MemberwiseClone();

            /// <summary>
            /// Copies into an existing instance so bindings or lists holding that object keep
            /// working; because Uuid is derived, the target's Uuid changes along with the copied
            /// names.
            /// </summary>
            public void Clone(ref RemoteDesktop remoteApp)
            {
                remoteApp.TenantGroupName = TenantGroupName;
                remoteApp.TenantName = TenantName;
                remoteApp.HostPoolName = HostPoolName;
                remoteApp.AppGroupName = AppGroupName;
                remoteApp.FriendlyName = FriendlyName;
                remoteApp.Description = Description;
                remoteApp.RemoteDesktopName = RemoteDesktopName;
                remoteApp.ShowInWebFeed = ShowInWebFeed;
            }
        }

        /// <summary>
        /// Status and heartbeat record for one host in a pool, with its active user sessions
        /// attached; the Uuid path stops at the host name, so it does not depend on any session
        /// data.
        /// </summary>
        public class SessionHost
        {
            public string SessionHostName { get; set; }
            public string TenantName { get; set; }
            public string TenantGroupName { get; set; }
            public string TenantPath => TenantName + '/' + TenantGroupName;
            public string HostPoolName { get; set; }
            public bool? AllowNewSession { get; set; }
            public int? Sessions { get; set; }
            public DateTime? LastHeartBeat { get; set; }
            public string AgentVersion { get; set; }
            public string AssignedUser { get; set; }
            public string OsVersion { get; set; }
            public string SxSStackVersion { get; set; }
            /// <summary>
            /// Starts as Unavailable, so a host whose status was never assigned is shown as
            /// unavailable rather than the enum's zero value.
            /// </summary>
            public SessionHostStatus Status { get; set; } = SessionHostStatus.Unavailable;
            public UpgradeState UpdateState { get; set; }
            public DateTime? LastUpdateTime { get; set; }
            public string UpdateErrorMessage { get; set; }
            public string azureVmId { get; set; }

            /// <summary>
            /// Binds the JSON field "sessionHostHealthCheckResult" to this property, keeping the
            /// raw health-check JSON text as received.
            /// </summary>
            [JsonProperty("sessionHostHealthCheckResult")]
            public string SessionHostHealthCheckResult { get; set; }

            /// <summary>
            /// Display form of the health-check text; JsonIgnore keeps this derived value out of
            /// serialized output so only the raw property round-trips.
            /// </summary>
            [JsonIgnore]
            public string SessionHostHealthCheckResultTxt
            {
                get
                {
                    // Starts from the raw string so that, if parsing fails below, the caller still
                    // gets the unmodified text.
                    var healthCheckResult = SessionHostHealthCheckResult;
                    try
                    {
                        // Parses the raw text and re-serializes it indented, prefixed by a hint
                        // line and a blank line; for example a one-line object becomes a
                        // multi-line block under the hint.
                        healthCheckResult = "Double-click to copy to clipboard" + "\n\n" + JsonConvert.SerializeObject(JsonConvert.DeserializeObject(SessionHostHealthCheckResult), Formatting.Indented);
                    }
                    catch
                    {
                        //ignored
                    }

                    // Any exception from parsing leaves the raw value in place, so non-JSON or
                    // missing input is returned unchanged.
                    return healthCheckResult;
                }
            }

            /// <summary>
            /// Selection flag kept only in memory; JsonIgnore excludes it from serialization.
            /// </summary>
            [JsonIgnore]
            public bool IsChecked { get; set; }

            /// <summary>
            /// Public field rather than property, initialised to an empty list so callers can add
            /// sessions without a null check.
            /// </summary>
            public List<UserSession> UserSessions = new List<UserSession>();

            /// <summary>
            /// Input is "tenantpath/hostpool/sessionhost" lowercased, e.g. "t1/g/pool/host01".
            /// </summary>
            public Guid Uuid => GetMd5HashAsGuid((TenantPath + '/' + HostPoolName + '/' + SessionHostName).ToLower());

            /// <summary>
            /// MemberwiseClone copies the UserSessions reference, so the clone and the original
            /// share one list: adding a session to either shows up in both.
            /// </summary>
            public SessionHost Clone() => (SessionHost) MemberwiseClone();

            /// <summary>
            /// Copies state onto an existing host; UserSessions is assigned by reference, so
            /// afterwards both objects point at the same list.
            /// </summary>
            public void Clone(ref SessionHost sessionHost)
            {
                sessionHost.SessionHostName = SessionHostName;
                sessionHost.TenantName = TenantName;
                sessionHost.TenantGroupName = TenantGroupName;
                sessionHost.HostPoolName = HostPoolName;
                sessionHost.AllowNewSession = AllowNewSession;
                sessionHost.Sessions = Sessions;
                sessionHost.LastHeartBeat = LastHeartBeat;
                sessionHost.AgentVersion = AgentVersion;
                sessionHost.AssignedUser = AssignedUser;
                sessionHost.OsVersion = OsVersion;
                sessionHost.SxSStackVersion = SxSStackVersion;
                sessionHost.Status = Status;
                sessionHost.UpdateState = UpdateState;
                sessionHost.LastUpdateTime = LastUpdateTime;
                sessionHost.UpdateErrorMessage = UpdateErrorMessage;
                sessionHost.UserSessions = UserSessions;
                sessionHost.SessionHostHealthCheckResult = SessionHostHealthCheckResult;
            }
        }

        /// <summary>
        /// One logged-on session on a session host; SessionId is the numeric session id and
        /// CreateTime keeps its offset from UTC.
        /// </summary>
        public class UserSession
        {
            public string TenantGroupName { get; set; }
            public string TenantName { get; set; }
            public string TenantPath => TenantName + '/' + TenantGroupName;
            public string HostPoolName { get; set; }
            public string SessionHostName { get; set; }
            public string UserPrincipalName { get; set; }
            public string AdUserName { get; set; }
            public DateTimeOffset CreateTime { get; set; }
            public int SessionId { get; set; }
            public string ApplicationType { get; set; }
            public string SessionState { get; set; }

            /// <summary>
            /// Keyed by tenant path, pool, host and user principal name, so two sessions of the
            /// same user on the same host receive the same input and therefore the same Uuid.
            /// </summary>
            public Guid Uuid => GetMd5HashAsGuid((TenantPath + '/' + HostPoolName + '/' + SessionHostName + '/' + UserPrincipalName).ToLower());

            public UserSession Clone() => (UserSession) MemberwiseClone();

            /// <summary>
            /// Copies every settable UserSession property onto an existing instance; TenantPath and
            /// Uuid follow from the copied names.
            /// </summary>
            public void Clone(ref UserSession userSession)
            {
                userSession.TenantGroupName = TenantGroupName;
                userSession.TenantName = TenantName;
                userSession.HostPoolName = HostPoolName;
                userSession.SessionHostName = SessionHostName;
                userSession.UserPrincipalName = UserPrincipalName;
                userSession.AdUserName = AdUserName;
                userSession.CreateTime = CreateTime;
                userSession.SessionId = SessionId;
                userSession.SessionState = SessionState;
                userSession.ApplicationType = ApplicationType;
            }
        }

        /// <summary>
        /// UserSession with an added Select flag for choosing sessions from a list.
        /// </summary>
        public class UserSessionSelectable : UserSession
        {
            public bool Select { get; set; }

            /// <summary>
            /// Fills this instance from a plain UserSession, copying the same properties as
            /// Clone(ref) in the other direction; Select is not touched, so a prior selection
            /// survives the copy.
            /// </summary>
            public void CloneFrom(UserSession userSession)
            {
                TenantGroupName = userSession.TenantGroupName;
                TenantName = userSession.TenantName;
                HostPoolName = userSession.HostPoolName;
                SessionHostName = userSession.SessionHostName;
                UserPrincipalName = userSession.UserPrincipalName;
                AdUserName = userSession.AdUserName;
                CreateTime = userSession.CreateTime;
                SessionState = userSession.SessionState;
                SessionId = userSession.SessionId;
                ApplicationType = userSession.ApplicationType;
            }
        }

        /// <summary>
        /// A user assigned to an app group; its Uuid is built from the group path plus the user
        /// principal name.
        /// </summary>
        public class ManagedUser
        {
            public string UserPrincipalName { get; set; }
            public string TenantName { get; set; }
            public string TenantGroupName { get; set; }
            public string TenantPath => TenantName + '/' + TenantGroupName;
            public string HostPoolName { get; set; }
            public string AppGroupName { get; set; }
            /// <summary>
            /// Example input: "t1/g/pool/apps/user@domain" after lowercasing.
            /// </summary>
            public Guid Uuid => GetMd5HashAsGuid((TenantPath + '/' + HostPoolName + '/' + AppGroupName + '/' + UserPrincipalName).ToLower());

            public ManagedUser Clone() => (ManagedUser) MemberwiseClone();

            /// <summary>
            /// Overwrites an existing ManagedUser with this one's names; no other state exists to
            /// copy.
            /// </summary>
            public void Clone(ref ManagedUser managedUser)
            {
                managedUser.TenantGroupName = TenantGroupName;
                managedUser.TenantName = TenantName;
                managedUser.HostPoolName = HostPoolName;
                managedUser.AppGroupName = AppGroupName;
                managedUser.UserPrincipalName = UserPrincipalName;
            }
        }

        /// <summary>
        /// Parameters for sending a message to one session, addressed by tenant, pool, host and
        /// SessionId.
        /// </summary>
        public class UserMessage
        {
            public string TenantName { get; set; }
            public string TenantGroupName { get; set; }
            public string HostPoolName { get; set; }
            public string SessionHostName { get; set; }
            public int SessionId { get; set; }
            public string MessageTitle { get; set; }
            public string MessageBody { get; set; }
            /// <summary>
            /// Typed as a PowerShell SwitchParameter rather than bool, so it can be handed directly
            /// to a switch argument.
            /// </summary>
            public SwitchParameter NoUserPrompt { get; set; }
        }

        /// <summary>
        /// Registration token for a host pool together with the time after which it expires.
        /// </summary>
        public class RegistrationInfo
        {
            public string Token { get; set; }
            public DateTime ExpirationTime { get; set; }
            public string TenantGroupName { get; set; }
            public string TenantName { get; set; }
            public string HostPoolName { get; set; }
        }

        /// <summary>
        /// Settings for capturing a VM into an image, either as a plain image name or through a
        /// compute gallery image and version.
        /// </summary>
        public class Capture
        {
            /// <summary>
            /// Non-generic IList initialised to an empty List of resource LocationType, so it is
            /// never null before being assigned.
            /// </summary>
            public IList GalleryLocations { get; set; } = new List<global::Azure.ResourceManager.Resources.Models.LocationType>();

            /// <summary>
            /// Loads only ScriptPath and ImageName from the shared rollout key; other properties
            /// are left as they are.
            /// </summary>
            public void ReadFromRegistry()
            {
                var registryKeyPath = WVD.RegKeyPath + "\\Rollout\\Default";
                // Opened read-only; if the key does not exist it is created, so later calls find
                // it.
                using var rk = Registry.CurrentUser.OpenSubKey(registryKeyPath) ?? Registry.CurrentUser.CreateSubKey(registryKeyPath);
                try
                {
                    // An empty string is returned when the value is missing; a non-string value
                    // makes the cast throw and lands in the catch below.
                    ScriptPath = (string)rk.GetValue("ScriptPath", "");

                    // Falls back to a fixed template image name when no value has been stored yet.
                    ImageName = (string)rk.GetValue("ImageName", "TEMPLATE-WVD-PROD-01");
                }
                catch (Exception ex)
                {
                    // Failure is logged, not thrown: any property read before the failure keeps
                    // its new value, later ones keep their old values.
                    WVD.Log.Warning("Can't read configuration from registry: " + ex.Message);
                }
            }


            /// <summary>
            /// Writes ScriptPath and ImageName back to the shared key; ScriptPath is the same value
            /// Rollout and UpdateScaleSet read.
            /// </summary>
            public void WriteToRegistry()
            {
                var registryKeyPath = WVD.RegKeyPath + "\\Rollout\\Default";
                // Opened writable because SetValue needs write access; a missing key is created.
                using var rk = Registry.CurrentUser.OpenSubKey(registryKeyPath, true) ?? Registry.CurrentUser.CreateSubKey(registryKeyPath);
                try
                {
                    // A null ScriptPath makes SetValue throw, which is caught and logged, so
                    // ImageName is then not written either.
                    rk.SetValue("ScriptPath", ScriptPath, RegistryValueKind.String);
                    rk.SetValue("ImageName", ImageName, RegistryValueKind.String);
                }
                catch (Exception ex)
                {
                    WVD.Log.Warning("Can't write configuration to registry: " + ex.Message);
                }
            }

            public string ImageName { get; set; }
            public IVirtualMachine Vm { get; set; }

            public List<IVirtualMachine> Vms { get; set; }

            public IResourceGroupDetail ResourceGroup { get; set; }
            public List<IResourceGroupDetail> ResourceGroups { get; set; }
            public string ScriptPath { get; set; }
            public bool UseComputeGallery { get; set; }
            public IGalleryImage GalleryImage { get; set; }
            public IGallery Gallery { get; set; }
            public string GalleryVersion { get; set; }
        }

        /// <summary>
        /// Settings for rolling out new VMs into a host pool, persisted in the shared registry key
        /// together with the last choices made, such as image, pool, subnet and VM size.
        /// </summary>
        public class Rollout
        {
            /// <summary>
            /// Number of VMs requested; defaults to 1 both here and when the registry holds no
            /// Count value.
            /// </summary>
            public int Count { get; set; } = 1;
            public void ReadFromRegistry()
            {
                var registryKeyPath = WVD.RegKeyPath + "\\Rollout\\Default";
                // Opened writable because reading also rewrites the encrypted passwords below.
                using var rk = Registry.CurrentUser.OpenSubKey(registryKeyPath, true) ?? Registry.CurrentUser.CreateSubKey(registryKeyPath, true);
                try
                {

                    // Each GetValue supplies a fallback default, so a fresh registry key still
                    // yields a fully populated object.
                    VmName = (string)rk.GetValue("VmName", "AVD-PROD-###");
                    DomainFqdn = (string)rk.GetValue("DomainFqdn", "contoso.com");
                    DomainJoinUserName = (string)rk.GetValue("DomainJoinUserName", "srv_WVD-Join@contoso.com");
                    DomainJoinOu = (string)rk.GetValue("DomainJoinOu", "OU=WVD-Servers,OU=Sys,OU=Organisation,DC=contoso,DC=com");
                    LocalAdminName = (string)rk.GetValue("LocalAdminName", "localAdmin");

                    ScriptPath = (string)rk.GetValue("ScriptPath", "");
                    LastImage = (string)rk.GetValue("LastImage", "");
                    LastGalleryImage = (string)rk.GetValue("LastGalleryImage", "");
                    LastHostPool = (string)rk.GetValue("LastHostPool", "");
                    LastSubnet = (string)rk.GetValue("LastSubnet", "");
                    LastResourceGroup = (string)rk.GetValue("LastResourceGroup", "");
                    LastVmSize = (string)rk.GetValue("LastVmSize", "");
                    LastVmVmScaleSetSize = (string)rk.GetValue("LastVmVmScaleSetSize", "");
                    LastAvSet = (string)rk.GetValue("LastAvSet", "");
                    LastStorageType = (string)rk.GetValue("LastStorageType", "");
                    LocalAdminPassword = (string)rk.GetValue("LocalAdminPassword", "");
                    DomainJoinUserPassword = (string)rk.GetValue("DomainJoinUserPassword", "");
                    // Integer flags are stored as DWORDs and read as non-zero means true.
                    // IsLicenseTypeClient defaults to 1 here, so with no stored value it becomes
                    // true even though the property initialiser is false.
                    IsLicenseTypeClient = ((int)rk.GetValue("IsLicenseTypeClient", 1) != 0);
                    AadOnly = ((int)rk.GetValue("AadOnly", 0) != 0);
                    DownloadAgent = ((int)rk.GetValue("DownloadAgent", 0) != 0);
                    RegisterMem = ((int)rk.GetValue("RegisterMem", 0) != 0);
                    EnableHibernation = ((int)rk.GetValue("EnableHibernation", 0) != 0);
                    EnableSecureBoot = ((int)rk.GetValue("EnableSecureBoot", 0) != 0);
                    // Zero is read when nothing is stored; the cast to int throws if the stored
                    // value is not a DWORD, which skips every later read.
                    DiskSizeInGb = (int)rk.GetValue("DiskSizeInGb", 0);
                    IsNetworkAccelerated = ((int)rk.GetValue("IsNetworkAccelerated", 0) != 0);
                    UseHostPoolLogAnalyticsForAzMonitor = ((int)rk.GetValue("UseHostPoolLogAnalyticsForAzMonitor", 0) != 0);
                    UseHostPoolLogAnalyticsForPririvoMonitor = ((int)rk.GetValue("UseHostPoolLogAnalyticsForPririvoMonitor", 0) != 0);
                    LogAnalyticsCustomSetting01 = (string)rk.GetValue("LogAnalyticsCustomSetting01", "");
                    LogAnalyticsWorkspaceResource = (string)rk.GetValue("LogAnalyticsWorkspaceResource", "");

                    // Stored passwords are held in encrypted form; an empty value means none is
                    // saved and is left empty.
                    if (!string.IsNullOrEmpty(LocalAdminPassword))
                    {
                        // Decrypts the stored text into the property and immediately writes a
                        // fresh Encrypt of that plaintext back, so the stored form is renewed on
                        // every read.
                        LocalAdminPassword = DataProtectionApiWrapper.Decrypt(LocalAdminPassword);
                        rk.SetValue("LocalAdminPassword", DataProtectionApiWrapper.Encrypt(LocalAdminPassword));
                    }

                    if (!string.IsNullOrEmpty(DomainJoinUserPassword))
                    {
                        DomainJoinUserPassword = DataProtectionApiWrapper.Decrypt(DomainJoinUserPassword);
                        rk.SetValue("DomainJoinUserPassword", DataProtectionApiWrapper.Encrypt(DomainJoinUserPassword));
                    }
                    // Read last, so an exception during any earlier step, including decryption,
                    // leaves Count at its previous value (1 on a new object).
                    Count = (int)rk.GetValue("Count", 1);
                }
                catch (Exception ex)
                {
                    // Any failure above stops reading at that point and is only logged; callers
                    // get a partially loaded object rather than an exception.
                    WVD.Log.Warning("Can't read configuration from registry: " + ex.Message);
                }
            }


            /// <summary>
            /// Persists the current rollout choices to the shared key so the next ReadFromRegistry,
            /// by this class, Capture or UpdateScaleSet, starts from them.
            /// </summary>
            public void WriteToRegistry()
            {
                var registryKeyPath = WVD.RegKeyPath + "\\Rollout\\Default";
                using var rk = Registry.CurrentUser.OpenSubKey(registryKeyPath, true) ?? Registry.CurrentUser.CreateSubKey(registryKeyPath);
                try
                {
                    // Plain string values are written as given; a null value throws inside
                    // SetValue and aborts the remaining writes through the catch block.
                    rk.SetValue("VmName", VmName, RegistryValueKind.String);
                    rk.SetValue("DomainFqdn", DomainFqdn, RegistryValueKind.String);
                    rk.SetValue("DomainJoinUserName", DomainJoinUserName, RegistryValueKind.String);
                    rk.SetValue("DomainJoinOu", DomainJoinOu, RegistryValueKind.String);
                    rk.SetValue("LocalAdminName", LocalAdminName, RegistryValueKind.String);

                    rk.SetValue("ScriptPath", ScriptPath, RegistryValueKind.String);
                    // Booleans are written with RegistryValueKind.DWord so ReadFromRegistry can
                    // read them back with an (int) cast and a non-zero test.
                    rk.SetValue("IsLicenseTypeClient", IsLicenseTypeClient, RegistryValueKind.DWord);
                    rk.SetValue("IsNetworkAccelerated", IsNetworkAccelerated, RegistryValueKind.DWord);
                    rk.SetValue("UseHostPoolLogAnalyticsForAzMonitor", UseHostPoolLogAnalyticsForAzMonitor, RegistryValueKind.DWord);
                    rk.SetValue("UseHostPoolLogAnalyticsForPririvoMonitor", UseHostPoolLogAnalyticsForPririvoMonitor, RegistryValueKind.DWord);
                    rk.SetValue("LogAnalyticsCustomSetting01", LogAnalyticsCustomSetting01, RegistryValueKind.String);
                    rk.SetValue("LogAnalyticsWorkspaceResource", LogAnalyticsWorkspaceResource, RegistryValueKind.String);

                    rk.SetValue("AadOnly", AadOnly, RegistryValueKind.DWord);
                    rk.SetValue("DownloadAgent", DownloadAgent, RegistryValueKind.DWord);
                    rk.SetValue("RegisterMem", RegisterMem, RegistryValueKind.DWord);
                    rk.SetValue("EnableHibernation", EnableHibernation, RegistryValueKind.DWord);
                    rk.SetValue("EnableSecureBoot", EnableSecureBoot, RegistryValueKind.DWord);
                    rk.SetValue("DiskSizeInGb", DiskSizeInGb, RegistryValueKind.DWord);

                    // The Last* values are null-coalesced to empty strings so an unset choice is
                    // stored as "" instead of aborting the write.
                    rk.SetValue("LastImage", LastImage ?? "", RegistryValueKind.String);
                    rk.SetValue("LastGalleryImage", LastGalleryImage ?? "", RegistryValueKind.String);
                    rk.SetValue("LastHostPool", LastHostPool ?? "", RegistryValueKind.String);
                    rk.SetValue("LastSubnet", LastSubnet ?? "", RegistryValueKind.String);
                    rk.SetValue("LastResourceGroup", LastResourceGroup ?? "", RegistryValueKind.String);
                    rk.SetValue("LastVmSize", LastVmSize ?? "", RegistryValueKind.String);
                    rk.SetValue("LastVmVmScaleSetSize", LastVmVmScaleSetSize ?? "", RegistryValueKind.String);
                    rk.SetValue("LastStorageType", LastStorageType ?? "", RegistryValueKind.String);
                    rk.SetValue("LastAvSet", LastAvSet ?? "", RegistryValueKind.String);
                    // Passwords are written only when non-empty, so clearing one in memory leaves
                    // the previously stored encrypted value in the key.
                    if (!string.IsNullOrEmpty(LocalAdminPassword))
                    {
                        rk.SetValue("LocalAdminPassword", DataProtectionApiWrapper.Encrypt(LocalAdminPassword), RegistryValueKind.String);
                    }
                    if (!string.IsNullOrEmpty(DomainJoinUserPassword))
                    {
                        rk.SetValue("DomainJoinUserPassword", DataProtectionApiWrapper.Encrypt(DomainJoinUserPassword), RegistryValueKind.String);
                    }
                    rk.SetValue("DiskSizeInGb", DiskSizeInGb, RegistryValueKind.DWord);
                    // Count is written as a DWORD, matching the (int) cast used when it is read
                    // back.
                    rk.SetValue("Count", Count, RegistryValueKind.DWord);
                }
                catch (Exception ex)
                {
                    WVD.Log.Warning("Can't write configuration to registry: " + ex.Message);
                }
            }

            public string VmName { get; set; }
            public int DiskSizeInGb { get; set; }
            /// <summary>
            /// These two mode flags and the object-valued properties below are not part of the
            /// registry round trip and keep their defaults until set by the caller.
            /// </summary>
            public bool CustomImageMode { get; set; } = false;
            public bool CustomVmMode { get; set; } = false;
            public string LastImage { get; set; }
            public string LastGalleryImage { get; set; }
            public string LastHostPool { get; set; }
            public string LastSubnet { get; set; }
            public string LastResourceGroup { get; set; }
            public string LastVmSize { get; set; }
            public string LastVmVmScaleSetSize { get; set; }
            public string LastStorageType { get; set; }
            public string LastAvSet { get; set; }

            /// <summary>
            /// Object-valued selections and their candidate lists live only in memory; the registry
            /// keeps names only, through the Last* strings.
            /// </summary>
            public IVirtualMachineCustomImageDetail Image { get; set; }
            public IList<IVirtualMachineCustomImageDetail> Images { get; set; }
            public CustomGalleryImageVersionDetail GalleryImage { get; set; }
            public IList<CustomGalleryImageVersionDetail> GalleryImages { get; set; }
            public IVirtualMachine Vm { get; set; }

            public IList<IVirtualMachine> Vms { get; set; }
            public List<HostPool> HostPools { get; set; }
            public HostPool HostPool { get; set; }
            public ISubnetDetail Subnet { get; set; }
            public IList<ISubnetDetail> Subnets { get; set; }
            public LogAnalytics LogAnalyicsWorkspace { get; set; }
            public IList<LogAnalytics> LogAnalyicsWorkspaces { get; set; }
            public IAvailabilitySet AvSet { get; set; }
            public IList<IAvailabilitySet> AvSets { get; set; }
            /// <summary>
            /// Initialiser values apply only until ReadFromRegistry runs, which replaces them with
            /// stored values or its own defaults.
            /// </summary>
            public bool IsLicenseTypeClient { get; set; } = false;
            public bool IsNetworkAccelerated { get; set; } = false;
            public bool UseHostPoolLogAnalyticsForAzMonitor { get; set; } = false;
            public bool UseHostPoolLogAnalyticsForPririvoMonitor { get; set; } = false;
            public IResourceGroupDetail ResourceGroup { get; set; }
            public List<IResourceGroupDetail> ResourceGroups { get; set; }
            /// <summary>
            /// VM sizes and storage types are held as reflection FieldInfo objects rather than
            /// plain strings, with separate candidate lists for single VMs and scale sets.
            /// </summary>
            public FieldInfo VmSize { get; set; }
            public FieldInfo VmScaleSetSize { get; set; }
            public bool IsScaleSet { get; set; } = false;
            public IEnumerable<FieldInfo> VmSizes { get; set; }
            public IEnumerable<FieldInfo> VmScaleSetSizes { get; set; }
            public FieldInfo StorageType { get; set; }
            public IEnumerable<FieldInfo> StorageAccountTypes { get; set; }
            public string DomainJoinUserName { get; set; }
            public string DomainJoinUserPassword { get; set; }
            public string DomainJoinOu { get; set; }
            public string LogAnalyticsCustomSetting01 { get; set; }
            public string LogAnalyticsWorkspaceResource { get; set; }
            public string LocalAdminName { get; set; }
            public string LocalAdminPassword { get; set; }
            public string DomainFqdn { get; set; }
            public string ScriptPath { get; set; }
            public bool AadOnly { get; set; } = false;
            public bool DownloadAgent { get; set; } = false;
            public bool RegisterMem { get; set; } = false;
            public bool EnableHibernation { get; set; } = false;
            public bool EnableSecureBoot { get; set; } = false;
        }

        /// <summary>
        /// Settings for updating a scale set, sharing the domain-join, local admin, script path and
        /// log analytics values with Rollout through the same registry key.
        /// </summary>
        public class UpdateScaleSet
        {
            /// <summary>
            /// Explicit parameterless constructor; properties stay null until ReadFromRegistry or
            /// the caller sets them.
            /// </summary>
            public UpdateScaleSet() { }

            public void ReadFromRegistry()
            {
                var registryKeyPath = WVD.RegKeyPath + "\\Rollout\\Default";
                // Opened writable so the password values can be re-encrypted in place during the
                // read.
                using var rk = Registry.CurrentUser.OpenSubKey(registryKeyPath, true) ?? Registry.CurrentUser.CreateSubKey(registryKeyPath, true);
                try
                {
                    DomainFqdn = (string)rk.GetValue("DomainFqdn", "contoso.com");
                    DomainJoinUserName = (string)rk.GetValue("DomainJoinUserName", "srv_WVD-Join@contoso.com");
                    DomainJoinOu = (string)rk.GetValue("DomainJoinOu", "OU=WVD-Servers,OU=Sys,OU=Organisation,DC=contoso,DC=com");
                    LocalAdminName = (string)rk.GetValue("LocalAdminName", "localAdmin");

                    // Unlike Capture and Rollout, which default ScriptPath to an empty string,
                    // this class falls back to a fixed network path when no value is stored.
                    ScriptPath = (string)rk.GetValue("ScriptPath", "\\\\contoso.com\\Configuration\\WVD\\Rollout");
                    LocalAdminPassword = (string)rk.GetValue("LocalAdminPassword", "");
                    DomainJoinUserPassword = (string)rk.GetValue("DomainJoinUserPassword", "");
                    LogAnalyticsCustomSetting01 = (string)rk.GetValue("LogAnalyticsCustomSetting01", "");
                    LogAnalyticsWorkspaceResource = (string)rk.GetValue("LogAnalyticsWorkspaceResource", "");

                    // Same decrypt-then-rewrite step as Rollout: the property holds plaintext, and
                    // the key receives a new encrypted copy.
                    if (!string.IsNullOrEmpty(LocalAdminPassword))
                    {
                        LocalAdminPassword = DataProtectionApiWrapper.Decrypt(LocalAdminPassword);
                        rk.SetValue("LocalAdminPassword", DataProtectionApiWrapper.Encrypt(LocalAdminPassword));
                    }

                    if (!string.IsNullOrEmpty(DomainJoinUserPassword))
                    {
                        DomainJoinUserPassword = DataProtectionApiWrapper.Decrypt(DomainJoinUserPassword);
                        rk.SetValue("DomainJoinUserPassword", DataProtectionApiWrapper.Encrypt(DomainJoinUserPassword));
                    }
                }
                catch (Exception ex)
                {
                    // A failure leaves the properties read so far set and the rest unchanged, with
                    // only a warning logged.
                    WVD.Log.Warning("Can't read configuration from registry: " + ex.Message);
                }
            }


            /// <summary>
            /// Writes only the shared settings; Name, Id and HostPoolPath are not persisted.
            /// </summary>
            public void WriteToRegistry()
            {
                var registryKeyPath = WVD.RegKeyPath + "\\Rollout\\Default";
                using var rk = Registry.CurrentUser.OpenSubKey(registryKeyPath, true) ?? Registry.CurrentUser.CreateSubKey(registryKeyPath);
                try
                {
                    rk.SetValue("DomainFqdn", DomainFqdn, RegistryValueKind.String);
                    rk.SetValue("DomainJoinUserName", DomainJoinUserName, RegistryValueKind.String);
                    rk.SetValue("DomainJoinOu", DomainJoinOu, RegistryValueKind.String);
                    rk.SetValue("LocalAdminName", LocalAdminName, RegistryValueKind.String);

                    rk.SetValue("ScriptPath", ScriptPath, RegistryValueKind.String);
                    rk.SetValue("LogAnalyticsCustomSetting01", LogAnalyticsCustomSetting01, RegistryValueKind.String);
                    rk.SetValue("LogAnalyticsWorkspaceResource", LogAnalyticsWorkspaceResource, RegistryValueKind.String);

                    // As in Rollout, empty passwords skip the write, so an existing stored value
                    // remains in the key.
                    if (!string.IsNullOrEmpty(LocalAdminPassword))
                    {
                        rk.SetValue("LocalAdminPassword", DataProtectionApiWrapper.Encrypt(LocalAdminPassword), RegistryValueKind.String);
                    }
                    if (!string.IsNullOrEmpty(DomainJoinUserPassword))
                    {
                        rk.SetValue("DomainJoinUserPassword", DataProtectionApiWrapper.Encrypt(DomainJoinUserPassword), RegistryValueKind.String);
                    }
                }
                catch (Exception ex)
                {
                    WVD.Log.Warning("Can't write configuration to registry: " + ex.Message);
                }
            }

            /// <summary>
            /// Identify the target scale set and its host pool; these are set by the caller and
            /// never read from the registry.
            /// </summary>
            public string Name { get; set; }
            public string Id { get; set; }
            public string HostPoolPath { get; set; }

            public string DomainJoinUserName { get; set; }
            public string DomainJoinUserPassword { get; set; }
            public string DomainJoinOu { get; set; }
            public string LogAnalyticsCustomSetting01 { get; set; }
            public string LogAnalyticsWorkspaceResource { get; set; }
            public string LocalAdminName { get; set; }
            public string LocalAdminPassword { get; set; }
            public string DomainFqdn { get; set; }
            public string ScriptPath { get; set; }
        }

        public partial class DeploymentTagsClass
        {
            /// <summary>
            /// Eight Key and eight Value string slots, numbered 0 to 7, held as separate properties
            /// rather than a collection.
            /// </summary>
            public string Key0 { get; set; }
            public string Key1 { get; set; }
            public string Key2 { get; set; }
            public string Key3 { get; set; }
            public string Key4 { get; set; }
            public string Key5 { get; set; }
            public string Key6 { get; set; }
            public string Key7 { get; set; }


            public string Value0 { get; set; }
            public string Value1 { get; set; }
            public string Value2 { get; set; }
            public string Value3 { get; set; }
            public string Value4 { get; set; }
            public string Value5 { get; set; }
            public string Value6 { get; set; }
            public string Value7 { get; set; }
        }
    }
}
