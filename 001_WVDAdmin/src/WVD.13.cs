/*
 * Holds the shared static state of the WVD partial class and the JSON models for Azure Virtual
 * Desktop resources that are read from and written to the Azure REST API with Newtonsoft.Json.
 * Loaded workspaces, host pools, app groups, apps, desktops, session hosts and user sessions are
 * collected in the static Wvd2 environment. Computed JsonIgnore properties tie these objects
 * together by hashing the same positions of their resource ids into Guids, so a session, its host,
 * its pool and an app's group can be matched by comparing Guids. Clone methods go through
 * DeepCopy, a JSON round trip. New workspaces, host pools and app groups are seeded with the
 * deployment tags plus a creator tag.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Windows;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using Azure.Identity;
using Microsoft.Azure.Management.Graph.RBAC.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.KeyVault.Fluent;
using System.Windows.Media.Imaging;
using Azure.ResourceManager;
using System.Security.Cryptography;


namespace WVDAdmin
{
    public partial class WVD
    {
        /// <summary>
        /// Serializes obj to JSON and deserializes the text into a new T, so the copy shares no
        /// object references with the source. Only what Newtonsoft serializes carries over:
        /// JsonIgnore properties and private fields are dropped, and the type's parameterless
        /// constructor runs again for the copy.
        /// </summary>
        public static T DeepCopy<T>(T obj)
        {
            // A null obj serializes to the JSON literal null and comes back as default(T).
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(obj));
        }


        /// <summary>
        /// The lower-case property names match the ARM JSON field names, so default deserialization
        /// binds them without JsonProperty attributes.
        /// </summary>
        public class RestAzureResource
        {
            public string id { get; set; }
            public string name { get; set; }
            public string type { get; set; }
            public string location { get; set; }
            public string managedBy { get; set; }
            public string kind { get; set; }
        }
        public class RestAzureSubscription
        {
            public string id { get; set; }
            public string authorizationSource { get; set; }
            public string subscriptionId { get; set; }
            public string tenantId { get; set; }
            public string displayName { get; set; }
            public string state { get; set; }
            /// <summary>
            /// Starts as an empty list so resource groups can be appended after the subscription is
            /// loaded, with no null check first.
            /// </summary>
            public List<RestAzureResourceGroup> RestAzureResourceGroups { get; set; } = new List<RestAzureResourceGroup>();
        }
        public class RestAzureResourceGroup
        {
            public string id { get; set; }
            public string name { get; set; }
            public string type { get; set; }
            public string location { get; set; }
        }

        /// <summary>
        /// Envelope of an ARM list response: the items sit in value, and nextLink carries the
        /// address of the next page when the result is paged.
        /// </summary>
        public class RestRootValue
        {
            /// <summary>
            /// Null or absent on the last page, which is the condition for stopping a paging loop.
            /// </summary>
            public string nextLink { get; set; }
            /// <summary>
            /// Items are kept as dynamic, so any resource shape deserializes here and is converted
            /// to a typed model later.
            /// </summary>
            public List<dynamic> value { get; set; }
        }

        /// <summary>
        /// Single in-memory cache of the loaded resources; CalculatedSessionCount scans its
        /// UserSessions list.
        /// </summary>
        public static WVD.Wvd2Environment Wvd2 = new WVD.Wvd2Environment();
        
        public static List<RestAzureSubscription> _restAzureSubscriptions = new List<RestAzureSubscription>();

        /// <summary>
        /// This field and the next three describe the global public cloud by default. They are
        /// plain static fields, so they can be swapped at runtime, and the four belong together.
        /// </summary>
        public static string ManagementUri = "https://management.azure.com";
        public static string GraphUri = "https://graph.microsoft.com";
        public static string ManagementCoreUri = "https://management.core.windows.net";
        public static AzureEnvironment AzureEnv = AzureEnvironment.AzureGlobalCloud;

        /// <summary>
        /// Name/value pairs kept in a list, so nothing stops the same tag name from appearing
        /// twice.
        /// </summary>
        public static List<Tuple<string, string>> DeploymentTags = new List<Tuple<string, string>>();

        private static AccessToken _accessTokenV2 = new AccessToken();
        private static AccessToken _accessTokenGraph = new AccessToken();
        private static Azure.ResourceManager.ArmClient _armClient = null;
        private static bool _avdTokenUpdateInProgress = false;

        private static string DeploymentUrl = "https://rdbroker.wvd.microsoft.com";
        public static string TenantId = "";
        public static string AppId = "";
        public static string AppSecret = "";
        public static string AzResAlternativeTenantId = "";
        public static string AzResAlternativeAppId = "";
        public static string AzResAlternativeAppSecret = "";
        /// <summary>
        /// Stored already URL-encoded (a space written as %20), so it can be placed in a request
        /// path as is.
        /// </summary>
        public static string TenantGroup = "Default%20Tenant%20Group";
        public static string LoginUri = "login.microsoftonline.com";
        public static string RegKeyPath = "";
        public static int MaxVmsPowerStateVisualization = 50;
        public static bool CheckPowerStateInTreeView = true;
        public static List<RdsTenant> RdsTenants = new List<RdsTenant>();
        public static AzResource AzRes = new AzResource();
        public static bool _V1 = true;
        public static bool _NewNamingMode = false;
        public static bool _ShowSubscription = false;
        public static bool _MstscNoConsent = false;

        public static LogWriter Log = new LogWriter();

        /// <summary>
        /// Each list is initialized empty, never null, so LINQ queries such as
        /// CalculatedSessionCount work before the first load.
        /// </summary>
        public class Wvd2Environment
        {
            public List<V2.Workspace> Workspaces { get; set; } = new List<V2.Workspace>();
            public List<V2.HostPool> HostPools { get; set; } = new List<V2.HostPool>();
            public List<V2.AppGroup> AppGroups { get; set; } = new List<V2.AppGroup>();
            public List<V2.App> Apps { get; set; } = new List<V2.App>();
            public List<V2.Desktop> Desktops { get; set; } = new List<V2.Desktop>();
            public List<V2.SessionHost> SessionHosts { get; set; } = new List<V2.SessionHost>();
            public List<V2.UserSession> UserSessions { get; set; } = new List<V2.UserSession>();
        }

        public partial class V2
        { 
            public class Workspace
            {
                public V2.Workspace Clone()
                {
                    return WVD.DeepCopy(this);
                }

                /// <summary>
                /// Newtonsoft also calls this constructor when deserializing and during Clone, so
                /// the seeding runs for loaded objects too. The creator tag is added only when the
                /// key is missing, so a value already supplied by the deployment tags is kept.
                /// </summary>
                public Workspace()
                {
                    Tags = WVD.DeploymentTagsForRest(); 
                    if (!Tags.ContainsKey("WVD.Create"))
                        Tags.Add("WVD.Create", "WVDAdmin");
                }

                /// <summary>
                /// The JsonProperty attributes map the PascalCase properties to the camelCase field
                /// names of the REST payload.
                /// </summary>
                [JsonProperty("name")]
                public string Name { get; set; }
                        
                [JsonProperty("id")]
                public string Id { get; set; }

                [JsonProperty("type")]
                public string Type { get; set; }

                [JsonProperty("location")]
                public string Location { get; set; }
                
                [JsonProperty("tags")]
                public IDictionary<string,object> Tags { get; set; }
                
                /// <summary>
                /// Declared dynamic so any JSON value the API returns for kind deserializes without
                /// a type error.
                /// </summary>
                [JsonProperty("kind")]
                public dynamic Kind { get; set; }
                
                /// <summary>
                /// Display text such as "westeurope : &lt;id&gt;". A null Location yields " :
                /// &lt;id&gt;" because string concatenation treats null as empty.
                /// </summary>
                [JsonIgnore]
                public string LocationAndId {
                    get 
                    { 
                        return this.Location + " : " + this.Id;
                    }
                }
                
                /// <summary>
                /// Recomputed from the id on every read rather than stored, and not serialized.
                /// </summary>
                [JsonIgnore]
                public string Subscription {
                    get 
                    { 
                        return WVD.GetSubscriptionNameFromResourceId(this.Id);
                    }
                }
                
                [JsonProperty("properties")]
                public WorkSpaceProperties Properties { get; set; }

                public class WorkSpaceProperties
                {
                    [JsonProperty("description")]
                    public dynamic Description { get; set; }
                    [JsonProperty("friendlyName")]
                    public dynamic FriendlyName { get; set; }
                    /// <summary>
                    /// Holds the resource ids of the application groups linked to this workspace.
                    /// </summary>
                    [JsonProperty("applicationGroupReferences")]
                    public string[] ApplicationGroupReferences { get; set; }
                }
            }

            public class HostPool
            {
                /// <summary>
                /// Private fields are not serialized by Newtonsoft, so a Clone starts with an empty
                /// RegistrationInfo and a MinValue timestamp.
                /// </summary>
                private V2.RegistrationInfo _lastRegistrationInfo = new RegistrationInfo();
                /// <summary>
                /// MinValue is older than any cutoff, so GetLastRegistrationInfo returns a fresh
                /// empty object until SetLastRegistrationInfo has been called.
                /// </summary>
                private DateTime _lastRegistrationInfoTimeStamp = DateTime.MinValue;
                /// <summary>
                /// Returns the cached info only while it is at most ten minutes old. For example,
                /// if it was set at 12:00 UTC, a call at 12:09 returns it and a call at 12:11
                /// discards it. The timestamp is not refreshed on discard, so every later call also
                /// gets a new empty instance until the next Set.
                /// </summary>
                public V2.RegistrationInfo GetLastRegistrationInfo()
                {
                    if (_lastRegistrationInfoTimeStamp < DateTime.UtcNow.AddMinutes(-10))
                    {
                        _lastRegistrationInfo = new RegistrationInfo();
                    }
                    return _lastRegistrationInfo;
                }
                /// <summary>
                /// Stamps the current UTC time with the value, which starts the ten-minute window
                /// checked by GetLastRegistrationInfo, and returns the same object.
                /// </summary>
                public V2.RegistrationInfo SetLastRegistrationInfo(V2.RegistrationInfo registrationInfo)
                {
                    _lastRegistrationInfoTimeStamp = DateTime.UtcNow;
                    _lastRegistrationInfo = registrationInfo;
                    return _lastRegistrationInfo;
                }
                public HostPool()
                {
                    Tags = WVD.DeploymentTagsForRest();
                    if (!Tags.ContainsKey("WVD.Create"))
                        Tags.Add("WVD.Create", "WVDAdmin");
                }

                public HostPool Clone()
                {
                    return WVD.DeepCopy(this);
                }

                [JsonProperty("name")]
                public string Name { get; set; }
                
                [JsonProperty("tags")]
                public IDictionary<string,object> Tags { get; set; }
                
                [JsonProperty("id")]
                public string Id { get; set; }

                [JsonProperty("type")]
                public string Type { get; set; }

                [JsonProperty("location")]
                public string Location { get; set; }                
                
                [JsonProperty("kind")]
                public dynamic Kind { get; set; }
                
                /// <summary>
                /// Hashes positions 2, 4 and 8 of the id, joined with '/', into a Guid.
                /// SessionHost.HostPoolId and UserSession.HostPoolId hash the same three positions
                /// of their own ids, so the Guids match whenever those parts agree.
                /// AppGroup.HostPoolId hashes the same positions of HostPoolArmPath.
                /// </summary>
                [JsonIgnore]
                public Guid HostPoolId {
                    get 
                    {
                        return WVD.GetMd5HashAsGuid($"{Helper.GetPartOfId(this.Id,2)}/{Helper.GetPartOfId(this.Id,4)}/{Helper.GetPartOfId(this.Id,8)}");
                    }
                }
                
                [JsonIgnore]
                public string LocationAndId {
                    get 
                    { 
                        return this.Location + " : " + this.Id;
                    }
                }
                
                [JsonIgnore]
                public string Subscription {
                    get 
                    { 
                        return WVD.GetSubscriptionNameFromResourceId(this.Id);
                    }
                }
                
                /// <summary>
                /// Counts the cached user sessions whose HostPoolId equals this pool's, with a full
                /// scan of Wvd2.UserSessions on every read. The count reflects only sessions
                /// already loaded into the cache.
                /// </summary>
                [JsonIgnore]
                public int? CalculatedSessionCount
                {
                    get { return WVD.Wvd2.UserSessions.Where(n => n.HostPoolId == this.HostPoolId)?.Count()??null; }
                }
                
                /// <summary>
                /// Null-safe: a missing Properties or LoadBalancerType gives false, so the result
                /// is only ever true or false, never null.
                /// </summary>
                [JsonIgnore]
                public bool? Persistent
                {
                    get 
                    { 
                        // Example: LoadBalancerType Persistent returns true, while BreadthFirst or
                        // null returns false.
                        return (this?.Properties?.LoadBalancerType == SessionHostLoadBalancingAlgorithm.Persistent)?true:false;
                    }
                }

                [JsonProperty("properties")]
                public HostPoolProperties Properties { get; set; }

                public class HostPoolProperties
                {
                    [JsonProperty("cloudPcResource")]
                    public bool? CloudPcResource { get; set; }
                    [JsonProperty("migrationRequest")]
                    public bool? MigrationRequest { get; set; }
                    [JsonProperty("preferredAppGroupType")]
                    public dynamic PreferredAppGroupType { get; set; }
                    [JsonProperty("ssoadfsAuthority")]
                    public dynamic SsoadfsAuthority { get; set; }
                    [JsonProperty("ssoClientId")]
                    public dynamic SsoClientId { get; set; }
                    [JsonProperty("ssoClientSecretKeyVaultPath")]
                    public dynamic SsoClientSecretKeyVaultPath { get; set; }
                    [JsonProperty("ssoSecretType")]
                    public dynamic SsoSecretType { get; set; }
                    [JsonProperty("friendlyName")]
                    public dynamic FriendlyName { get; set; }

                    [JsonProperty("description")]
                    public string Description { get; set; }

                    /// <summary>
                    /// StringEnumConverter reads and writes the enum as its name rather than its
                    /// number, which matches the string values in the REST payload.
                    /// </summary>
                    [JsonProperty("hostPoolType"), JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
                    public V2.HostPoolType HostPoolType { get; set; }

                    [JsonProperty("personalDesktopAssignmentType"), JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
                    public V2.PersonalDesktopAssignmentType? PersonalDesktopAssignmentType { get; set; }

                    [JsonProperty("applicationGroupReferences")]
                    public string[] ApplicationGroupReferences { get; set; }

                    [JsonProperty("customRdpProperty")]
                    public string CustomRdpProperty { get; set; }

                    /// <summary>
                    /// A non-nullable long, so an absent field deserializes to 0 and is always
                    /// written when serialized.
                    /// </summary>
                    [JsonProperty("maxSessionLimit")]
                    public long MaxSessionLimit { get; set; }

                    [JsonProperty("loadBalancerType"), JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
                    public V2.SessionHostLoadBalancingAlgorithm? LoadBalancerType { get; set; }

                    [JsonProperty("validationEnvironment")]
                    public bool? ValidationEnvironment { get; set; }

                    [JsonProperty("ring")]
                    public int? Ring { get; set; }

                    [JsonProperty("registrationInfo")]
                    public V2.RegistrationInfo RegistrationInfo { get; set; }

                    [JsonProperty("vmTemplate")]
                    public string VmTemplate { get; set; }

                    /// <summary>
                    /// A non-nullable bool, so a missing field reads as false and the value is
                    /// always sent on serialization.
                    /// </summary>
                    [JsonProperty("startVMOnConnect")]
                    public bool StartVmOnConnect { get; set; }
                }
            }

            /// <summary>
            /// Registration token data of a host pool. HostPool keeps a time-limited copy of it
            /// through GetLastRegistrationInfo and SetLastRegistrationInfo.
            /// </summary>
            public class RegistrationInfo
            {
                [JsonProperty("expirationTime")]
                public DateTime? ExpirationTime { get; set; }
                
                [JsonProperty("token")]
                public string Token { get; set; }
                
                /// <summary>
                /// A plain bool, so it defaults to false and is always included when serialized.
                /// </summary>
                [JsonProperty("resetToken")]
                public bool ResetToken { get; set; }
                
                [JsonProperty("registrationTokenOperation")]
                public string RegistrationTokenOperation { get; set; }
            }

            public class AppGroup
            {
                public AppGroup Clone()
                {
                    return WVD.DeepCopy(this);
                }

                /// <summary>
                /// Same seeding as the Workspace constructor: deployment tags first, then the
                /// creator tag only when that key is absent.
                /// </summary>
                public AppGroup()
                {
                    Tags = WVD.DeploymentTagsForRest(); 
                    if (!Tags.ContainsKey("WVD.Create"))
                        Tags.Add("WVD.Create", "WVDAdmin");
                }

                [JsonProperty("name")]
                public string Name { get; set; }

                [JsonProperty("id")]
                public string Id { get; set; }
                
                [JsonProperty("type")]
                public string Type { get; set; }
                
                [JsonProperty("location")]
                public string Location { get; set; }
                
                [JsonProperty("tags")]
                public IDictionary<string,object> Tags { get; set; }

                [JsonProperty("kind")]
                public string Kind { get; set; }
                
                [JsonIgnore]
                public string LocationAndId {
                    get 
                    { 
                        return this.Location + " : " + this.Id;
                    }
                }

                /// <summary>
                /// Hashes positions 2, 4 and 8 of the group's own id. App.AppGroupId and
                /// Desktop.AppGroupId hash the same positions of their ids, so items under a group
                /// resolve to the group's Guid.
                /// </summary>
                [JsonIgnore]
                public Guid AppGroupId {
                    get 
                    {
                        return WVD.GetMd5HashAsGuid($"{Helper.GetPartOfId(this.Id,2)}/{Helper.GetPartOfId(this.Id,4)}/{Helper.GetPartOfId(this.Id,8)}");
                        }
                }
                
                /// <summary>
                /// Hashes the same three positions that HostPool.HostPoolId takes from the pool's
                /// Id, but reads them from HostPoolArmPath. An app group therefore matches its pool
                /// when the path and the pool id agree in those parts.
                /// </summary>
                [JsonIgnore]
                public Guid HostPoolId {
                    get {
                        return WVD.GetMd5HashAsGuid($"{Helper.GetPartOfId(this.Properties?.HostPoolArmPath,2)}/{Helper.GetPartOfId(this.Properties?.HostPoolArmPath,4)}/{Helper.GetPartOfId(this.Properties?.HostPoolArmPath,8)}");
                    }
                }

                [JsonProperty("properties")]
                public AppGroupProperties Properties { get; set; }

                public class AppGroupProperties
                {
                    [JsonProperty("hostPoolArmPath")]
                    public string HostPoolArmPath { get; set; }

                    [JsonProperty("workspaceArmPath")]
                    public string WorkspaceArmPath { get; set; }

                    [JsonProperty("description")]
                    public string Description { get; set; }
                    
                    [JsonProperty("friendlyName")]
                    public string FriendlyName { get; set; }

                    [JsonProperty("applicationGroupType")]
                    public V2.AppGroupResource ApplicationGroupType { get; set; }
                }
            }

            public class App
            {
                public App Clone()
                {
                    return WVD.DeepCopy(this);
                }

                [JsonProperty("name")]
                public string Name { get; set; }
                
                [JsonProperty("id")]
                public string Id { get; set; }

                [JsonProperty("type")]
                public string Type { get; set; }
                
                /// <summary>
                /// Uses the same id positions as AppGroup.AppGroupId, so an app is matched to its
                /// group by comparing the two Guids.
                /// </summary>
                [JsonIgnore]
                public Guid AppGroupId {
                    get 
                    {
                        return WVD.GetMd5HashAsGuid($"{Helper.GetPartOfId(this.Id,2)}/{Helper.GetPartOfId(this.Id,4)}/{Helper.GetPartOfId(this.Id,8)}");
                        }
                }
                
                /// <summary>
                /// Returns the part after the first '/', for example "group1/notepad" gives
                /// "notepad" and "a/b/c" gives "b". A name without '/', or a null name (treated as
                /// empty), gives "unknown".
                /// </summary>
                [JsonIgnore]
                public string ShortName {
                    get 
                    { 
                        return ((this.Name??"").Split('/')?.Length > 1)?this.Name.Split('/')[1]:"unknown";
                    }
                }
                
                /// <summary>
                /// Builds a new image from the base64 icon on every read; nothing is cached.
                /// Returns null when there is no icon content or it cannot be decoded.
                /// </summary>
                [JsonIgnore]
                public System.Windows.Media.Imaging.BitmapImage BitmapImage {
                    get 
                    {
                        if (!string.IsNullOrEmpty(this.Properties?.IconContent))
                        {
                            try
                            { 
                                // Invalid base64 throws FormatException and unreadable image bytes
                                // throw during EndInit; both land in the catch below.
                                byte[] binaryData = Convert.FromBase64String(this.Properties.IconContent);
                                BitmapImage bi = new BitmapImage();
                                bi.BeginInit();
                                bi.StreamSource = new System.IO.MemoryStream(binaryData);
                                bi.EndInit();
                                return bi;
                            }
                            catch (Exception)
                            {
                                // A broken icon is logged as a warning and shown as no image
                                // instead of failing the caller.
                                WVD.Log.Warning("Cannot decode icon from remote app " + this.Id);
                                return null;
                            }
                        }
                        return null;
                    }
                }

                [JsonProperty("properties")]
                public AppProperties Properties { get; set; }

                public class AppProperties
                {
                    [JsonProperty("appAlias")]
                    public string AppAlias { get; set; }
                    
                    [JsonProperty("description")]
                    public string Description { get; set; }

                    [JsonProperty("friendlyName")]
                    public string FriendlyName { get; set; }

                    [JsonProperty("filePath")]
                    public string FilePath { get; set; }

                    [JsonProperty("commandLineSetting")]
                    public V2.CommandLineSetting CommandLineSetting { get; set; }

                    [JsonProperty("commandLineArguments")]
                    public string CommandLineArguments { get; set; }

                    [JsonProperty("showInPortal")]
                    public bool ShowInPortal { get; set; }

                    [JsonProperty("iconPath")]
                    public string IconPath { get; set; }

                    [JsonProperty("iconIndex")]
                    public long IconIndex { get; set; }

                    [JsonProperty("iconHash")]
                    public string IconHash { get; set; }

                    [JsonProperty("iconContent")]
                    public string IconContent { get; set; }
                    
                    [JsonProperty("msixPackageApplicationId")]
                    public string MsixPackageApplicationId { get; set; }

                    [JsonProperty("msixPackageFamilyName")]
                    public string MsixPackageFamilyName { get; set; }
                }
            }

            public class Desktop
            {
                public Desktop Clone()
                {
                    return WVD.DeepCopy(this);
                }

                [JsonProperty("name")]
                public string Name { get; set; }
                
                [JsonProperty("id")]
                public string Id { get; set; }

                [JsonProperty("type")]
                public string Type { get; set; }

                [JsonIgnore]
                public Guid AppGroupId {
                    get 
                    {
                        return WVD.GetMd5HashAsGuid($"{Helper.GetPartOfId(this.Id,2)}/{Helper.GetPartOfId(this.Id,4)}/{Helper.GetPartOfId(this.Id,8)}");
                        }
                }

                /// <summary>
                /// Same decoding as App.BitmapImage: a new image on each read, and null when the
                /// content is empty or cannot be decoded.
                /// </summary>
                [JsonIgnore]
                public System.Windows.Media.Imaging.BitmapImage BitmapImage {
                    get 
                    {
                        if (!string.IsNullOrEmpty(this.Properties.IconContent))
                        {
                            try
                            { 
                                byte[] binaryData = Convert.FromBase64String(this.Properties.IconContent);
                                BitmapImage bi = new BitmapImage();
                                bi.BeginInit();
                                bi.StreamSource = new System.IO.MemoryStream(binaryData);
                                bi.EndInit();
                                return bi;
                            }
                            catch (Exception)
                            {
                                // Logs the desktop id so the broken icon can be traced, then falls
                                // back to no image.
                                WVD.Log.Warning($"Cannot decode icon from desktop {this.Id}");
                                return null;
                            }
                        }
                        return null;
                    }
                }

                [JsonProperty("properties")]
                public DesktopProperties Properties { get; set; }

                public class DesktopProperties
                {
                    [JsonProperty("description")]
                    public string Description { get; set; }
                    
                    [JsonProperty("friendlyName")]
                    public string FriendlyName { get; set; }

                    [JsonProperty("iconHash")]
                    public string IconHash { get; set; }

                    [JsonProperty("iconContent")]
                    public string IconContent { get; set; }
                }
            }

            public class SessionHost
            {
                public SessionHost Clone()
                {
                    return WVD.DeepCopy(this);
                }

                [JsonProperty("name")]
                public string Name { get; set; }
                
                /// <summary>
                /// For a name such as "hp1/vm1.corp.local" this returns "vm1.corp.local", the text
                /// after the first '/'.
                /// </summary>
                [JsonIgnore]
                public string Fqdn { get { return this.Name.Split('/').Length == 0 ? this.Name : this.Name.Split('/')[1]; } }
                
                [JsonIgnore]
                public Guid HostPoolId {
                    get 
                    {
                        // Hashes the same three id positions as HostPool.HostPoolId, which links
                        // the host to its pool.
                        return WVD.GetMd5HashAsGuid($"{Helper.GetPartOfId(this.Id,2)}/{Helper.GetPartOfId(this.Id,4)}/{Helper.GetPartOfId(this.Id,8)}");
                        }
                }
                
                /// <summary>
                /// Adds position 10 to the three pool positions. UserSession.SessionHostId hashes
                /// the same four positions, so sessions map to their host.
                /// </summary>
                [JsonIgnore]
                public Guid SessionHostId {
                    get 
                    {
                        return WVD.GetMd5HashAsGuid($"{Helper.GetPartOfId(this.Id,2)}/{Helper.GetPartOfId(this.Id,4)}/{Helper.GetPartOfId(this.Id,8)}/{Helper.GetPartOfId(this.Id,10)}");
                        }
                }
                
                /// <summary>
                /// Takes the text before the first '.', for example "vm1.corp.local" gives "vm1".
                /// </summary>
                [JsonIgnore]
                public string ShortName { get { return this.Fqdn.Split('.')[0]; } }
                
                [JsonProperty("id")]
                public string Id { get; set; }

                [JsonProperty("type")]
                public string Type { get; set; }
                
                /// <summary>
                /// UI selection state only. It is never read from or written to JSON, so Clone
                /// resets it to false.
                /// </summary>
                [JsonIgnore]
                public bool IsChecked { get; set; }
                
                [JsonProperty("properties")]
                public SessionHostProperties Properties { get; set; }

                public class SessionHostProperties
                {
                    [JsonProperty("lastHeartBeat")]
                    public DateTime? LastHeartBeat { get; set; }

                    /// <summary>
                    /// A non-nullable long, so an absent field reads as 0.
                    /// </summary>
                    [JsonProperty("sessions")]
                    public long Sessions { get; set; }

                    [JsonProperty("agentVersion")]
                    public string AgentVersion { get; set; }

                    [JsonProperty("allowNewSession")]
                    public bool AllowNewSession { get; set; }

                    [JsonProperty("assignedUser")]
                    public string AssignedUser { get; set; }

                    [JsonProperty("status")]
                    public V2.SessionHostStatus Status { get; set; }

                    [JsonProperty("statusTimestamp")]
                    public DateTime? StatusTimestamp { get; set; }

                    [JsonProperty("osVersion")]
                    public string OsVersion { get; set; }

                    [JsonProperty("sxSStackVersion")]
                    public string SxSStackVersion { get; set; }

                    [JsonProperty("updateState")]
                    public V2.UpdateState UpdateState { get; set; }

                    [JsonProperty("lastUpdateTime")]
                    public DateTime? LastUpdateTime { get; set; }

                    [JsonProperty("updateErrorMessage")]
                    public string UpdateErrorMessage { get; set; }

                    [JsonProperty("sessionHostHealthCheckResult")]
                    public string SessionHostHealthCheckResult { get; set; }
                    
                    /// <summary>
                    /// Pretty-prints the raw health-check JSON behind a hint line for display. If
                    /// parsing fails, the catch keeps the raw string unchanged.
                    /// </summary>
                    [JsonIgnore]
                    public string SessionHostHealthCheckResultTxt 
                    { 
                        get {
                            string result = SessionHostHealthCheckResult;
                            try
                            {
                                // Deserializing to an untyped object and serializing again with
                                // Indented only reformats the JSON; the content stays the same.
                                result = "Double-click to copy to clipboard\n\n" + Newtonsoft.Json.JsonConvert.SerializeObject(Newtonsoft.Json.JsonConvert.DeserializeObject(this.SessionHostHealthCheckResult),Newtonsoft.Json.Formatting.Indented);
                            }
                            catch {}
                            return result;
                        }
                    }
                    
                    [JsonProperty("resourceId")]
                    public string ResourceId { get; set; }
                    
                    [JsonProperty("virtualMachineId")]
                    public string VirtualMachineId { get; set; }
                }
            }

            public partial class UserSession
            {
                [JsonProperty("name")]
                public string Name { get; set; }
                
                [JsonProperty("id")]
                public string Id { get; set; }

                [JsonProperty("type")]
                public string Type { get; set; }
                
                [JsonIgnore]
                public Guid SessionHostId {
                    get 
                    {
                        // Same four positions as SessionHost.SessionHostId, which is how a session
                        // is matched to its host.
                        return WVD.GetMd5HashAsGuid($"{Helper.GetPartOfId(this.Id,2)}/{Helper.GetPartOfId(this.Id,4)}/{Helper.GetPartOfId(this.Id,8)}/{Helper.GetPartOfId(this.Id,10)}");
                        }
                }
                
                [JsonIgnore]
                public Guid HostPoolId {
                    get 
                    {
                        // Same three positions as HostPool.HostPoolId, which
                        // CalculatedSessionCount relies on to count this session for its pool.
                        return WVD.GetMd5HashAsGuid($"{Helper.GetPartOfId(this.Id,2)}/{Helper.GetPartOfId(this.Id,4)}/{Helper.GetPartOfId(this.Id,8)}");
                        }
                }
                
                [JsonIgnore]
                public string HostPoolName {
                    get 
                    {
                        // Returns position 8 unhashed, the same part that goes into HostPoolId.
                        return Helper.GetPartOfId(this.Id,8);
                    }
                }
                
                [JsonIgnore]
                public string SessionHostName {
                    get 
                    {
                        // Returns position 10 unhashed, the part that SessionHostId adds to the
                        // pool positions.
                        return Helper.GetPartOfId(this.Id,10);
                    }
                }
                
                [JsonIgnore]
                public string SessionId {
                    get 
                    {
                        // Returns position 12, the one segment of the id that goes into none of
                        // the hashed Guids.
                        return Helper.GetPartOfId(this.Id,12);
                    }
                }
            }
        }

        /// <summary>
        /// Static, so its contents last for the lifetime of the process; it starts empty.
        /// </summary>
        private static List<string> _onceOnRuntimeLastAadTenantList = new List<string>();
        
    }
}
