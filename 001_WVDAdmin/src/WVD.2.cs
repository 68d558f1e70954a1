/*
 * Lists, reads, creates, changes and deletes desktop-virtualization resources through the Azure
 * Resource Manager REST endpoints under ManagementUri. The resource types are host pools,
 * application groups, session hosts, applications, desktops, user sessions and workspaces. Each
 * public method builds a URL from a resource id or subscription id and hands an HttpRequestMessage
 * to one of two helper paths. GetListFromRest and GetListFromRestAsync handle collections: they
 * follow nextLink pages, merge every page's value array, and convert each element to the requested
 * type. WorkRestResourceFromRest and its async form handle single resources and actions. The
 * all-subscription overloads read the shared _restAzureSubscriptions, and list failures are stored
 * in _lastException.
 */
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Authentication;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows;

namespace WVDAdmin
{
    public partial class WVD
    {
        // V2 - GET REST

        public static async Task<List<V2.HostPool>> GetRestHostPoolsAsync(string subscription, bool log = true)
        {
            // Listing a subscription takes two steps. The filtered resources query returns only
            // RestAzureResource stubs, so each stub's id is fetched again below to get the full
            // host pool. For example, 3 host pools cost 1 listing request (more if nextLink pages
            // follow) plus 3 single GETs, made one after another.
            List<V2.HostPool> hostpools = new List<V2.HostPool>();
            List<RestAzureResource> restAzureResources = await GetListFromRestAsync<RestAzureResource>(new HttpRequestMessage(HttpMethod.Get, ManagementUri + "/subscriptions/" + subscription + "/resources?$filter=resourceType eq 'Microsoft.DesktopVirtualization/hostpools'&api-version=2019-10-01"), log);
            // restAzureResources is null when GetListFromRestAsync caught an exception. The loop
            // runs over OrEmptyIfNull's result rather than the raw list.
            foreach (RestAzureResource restAzureResource in OrEmptyIfNull(restAzureResources))
            {
                // The resource id from the listing already starts with '/', so it is appended
                // straight to ManagementUri. The per-resource call uses a newer api-version than
                // the resource index query.
                V2.HostPool hostpool = await WorkRestResourceFromRestAsync<V2.HostPool>(new HttpRequestMessage(HttpMethod.Get, ManagementUri + restAzureResource.id + "?api-version=2024-04-03"), null, log);
                if (log) Log.Info("Working on hostpool " + hostpool.Name);
                hostpools.Add(hostpool);
            }
            // hostpools starts as a new list and only grows, so this method returns a list rather
            // than null. The order follows the listing order.
            return hostpools;
        }

        /// <summary>
        /// Fans out over the cached subscriptions sequentially and concatenates the results in
        /// subscription order. If _restAzureSubscriptions is null, no request is made and an empty
        /// list is returned.
        /// </summary>
        public static List<V2.AppGroup> GetRestAppGroups(bool log = true)
        {
            List<V2.AppGroup> appGroups = new List<V2.AppGroup>();
            if (_restAzureSubscriptions != null)
            {
                foreach (RestAzureSubscription subscription in _restAzureSubscriptions)
                {
                    appGroups.AddRange(GetRestAppGroups(subscription.subscriptionId, log));
                }
            }
            return appGroups;
        }

        /// <summary>
        /// Async counterpart of the method above. Each subscription is awaited before the next
        /// starts, so requests never overlap and the result order matches the synchronous version.
        /// </summary>
        public static async Task<List<V2.AppGroup>> GetRestAppGroupsAsync(bool log = true)
        {

            List<V2.AppGroup> appGroups = new List<V2.AppGroup>();

            if (_restAzureSubscriptions != null)
            {
                foreach (RestAzureSubscription subscription in _restAzureSubscriptions)
                {
                    appGroups.AddRange(await GetRestAppGroupsAsync(subscription.subscriptionId, log));
                }
            }

            return appGroups;

        }

        /// <summary>
        /// Synchronous twin of GetRestAppGroupsAsync(string). It lists application-group stubs for
        /// one subscription, then fetches each group by id. The local named hostpools holds app
        /// groups.
        /// </summary>
        public static List<V2.AppGroup> GetRestAppGroups(string subscription, bool log = true)
        {
            List<V2.AppGroup> hostpools = new List<V2.AppGroup>();
            List<RestAzureResource> restAzureResources = GetListFromRest<RestAzureResource>(new HttpRequestMessage(HttpMethod.Get, ManagementUri + "/subscriptions/" + subscription + "/resources?$filter=resourceType eq 'Microsoft.DesktopVirtualization/applicationgroups'&api-version=2019-10-01"), log);
            foreach (RestAzureResource restAzureResource in OrEmptyIfNull(restAzureResources))
            {
                // Each group is read individually because the filtered listing yields only ids.
                // The blocking helper is used here, so the calling thread waits for every request.
                V2.AppGroup appgroup = WorkRestResourceFromRest<V2.AppGroup>(new HttpRequestMessage(HttpMethod.Get, ManagementUri + restAzureResource.id + "?api-version=2024-04-03"), null, log);
                if (log) Log.Info("Working on appgroup " + appgroup.Name);
                hostpools.Add(appgroup);
            }
            return hostpools;
        }

        public static async Task<List<V2.AppGroup>> GetRestAppGroupsAsync(string subscription, bool log = true)
        {

            List<V2.AppGroup> appGroups = new List<V2.AppGroup>();
            List<RestAzureResource> restAzureResources = await GetListFromRestAsync<RestAzureResource>(new HttpRequestMessage(HttpMethod.Get, ManagementUri + "/subscriptions/" + subscription + "/resources?$filter=resourceType eq 'Microsoft.DesktopVirtualization/applicationgroups'&api-version=2019-10-01"), log);
            foreach (RestAzureResource restAzureResource in OrEmptyIfNull(restAzureResources))
            {
                // One GET per application group, awaited in sequence. A subscription with N groups
                // costs N requests after the listing.
                V2.AppGroup appGroup = await WorkRestResourceFromRestAsync<V2.AppGroup>(new HttpRequestMessage(HttpMethod.Get, ManagementUri + restAzureResource.id + "?api-version=2024-04-03"), null, log);
                if (log) Log.Info("Working on appgroup " + appGroup.Name);
                appGroups.Add(appGroup);
            }

            return appGroups;

        }

        /// <summary>
        /// id is a host pool resource id. It is concatenated directly after ManagementUri, so it
        /// must begin with '/' like the ids the listings return.
        /// </summary>
        public static List<V2.SessionHost> GetRestSessionHostsByHostPool(string id, bool log = true)
        {
            List<V2.SessionHost> sessionHosts = GetListFromRest<V2.SessionHost>(new HttpRequestMessage(HttpMethod.Get, ManagementUri + id + "/sessionHosts?api-version=2024-04-03"), log);
            // sessionHosts is null when the list helper caught an exception. string.Format then
            // prints an empty count, and the null is passed back to the caller unchanged.
            if (log) Log.Info(string.Format("Working on session hosts. Session host count: {0}", sessionHosts?.Count));
            return sessionHosts;
        }

        public static async Task<List<V2.SessionHost>> GetRestSessionHostsByHostPoolAsync(string id, bool log = true)
        {
            List<V2.SessionHost> sessionHosts = await GetListFromRestAsync<V2.SessionHost>(new HttpRequestMessage(HttpMethod.Get, ManagementUri + id + "/sessionHosts?api-version=2024-04-03"), log);
            if (log) Log.Info(string.Format("Working on session hosts. Session host count: {0}", sessionHosts?.Count));
            return sessionHosts;
        }

        /// <summary>
        /// Reads the startMenuItems collection under the given application group and deserializes
        /// it into the same V2.App type used for published applications.
        /// </summary>
        public static async Task<List<V2.App>> GetRestAppsByAppGroupFromStartMenuAsync(string id, bool log = true)
        {
            List<V2.App> apps = await GetListFromRestAsync<V2.App>(new HttpRequestMessage(HttpMethod.Get, ManagementUri + id + "/startMenuItems?api-version=2024-04-03"), log);
            if (log) Log.Info(string.Format("Getting apps from start menu. App count: {0}", apps?.Count));
            return apps;
        }

        /// <summary>
        /// Lists the applications published in one application group. GetRestAppsByAppGroupAsync
        /// has the same URL, and PutRestApp calls this method to re-read an app.
        /// </summary>
        public static List<V2.App> GetRestAppsByAppGroup(string id, bool log = true)
        {
            List<V2.App> apps = GetListFromRest<V2.App>(new HttpRequestMessage(HttpMethod.Get, ManagementUri + id + "/applications?api-version=2024-04-03"), log);
            if (log) Log.Info(string.Format("Working on app group. App count: {0}", apps?.Count));
            return apps;
        }

        public static async Task<List<V2.App>> GetRestAppsByAppGroupAsync(string id, bool log = true)
        {
            List<V2.App> apps = await GetListFromRestAsync<V2.App>(new HttpRequestMessage(HttpMethod.Get, ManagementUri + id + "/applications?api-version=2024-04-03"), log);
            if (log) Log.Info(string.Format("Working on app group. App count: {0}", apps?.Count));
            return apps;
        }

        /// <summary>
        /// Lists the desktops of one application group. PutRestDesktop uses it to recover a desktop
        /// whose PATCH response lacks an Id.
        /// </summary>
        public static List<V2.Desktop> GetRestDesktopsByAppGroup(string id, bool log = true)
        {
            List<V2.Desktop> apps = GetListFromRest<V2.Desktop>(new HttpRequestMessage(HttpMethod.Get, ManagementUri + id + "/desktops?api-version=2024-04-03"), log);
            if (log) Log.Info(string.Format("Working on app group. Desktop count: {0}", apps?.Count));
            return apps;
        }

        public static async Task<List<V2.Desktop>> GetRestDesktopsByAppGroupAsync(string id, bool log = true)
        {
            List<V2.Desktop> apps = await GetListFromRestAsync<V2.Desktop>(new HttpRequestMessage(HttpMethod.Get, ManagementUri + id + "/desktops?api-version=2024-04-03"), log);
            if (log) Log.Info(string.Format("Working on app group. Desktop count: {0}", apps?.Count));
            return apps;
        }

        /// <summary>
        /// The userSessions segment is appended to whichever id is passed. A session host id gives
        /// that host's sessions, while a host pool id gives sessions across the pool.
        /// </summary>
        public static List<V2.UserSession> GetRestUserSessionsBySessionHostOrHostPool(string id, bool log = true)
        {
            List<V2.UserSession> userSessions = GetListFromRest<V2.UserSession>(new HttpRequestMessage(HttpMethod.Get, ManagementUri + id + "/userSessions?api-version=2024-04-03"), log);
            if (log) Log.Info(string.Format("Working on session host. Session count: {0}", userSessions?.Count));
            return userSessions;
        }

        public static async Task<List<V2.UserSession>> GetRestUserSessionsBySessionHostOrHostPoolAsync(string id, bool log = true)
        {
            List<V2.UserSession> userSessions = await GetListFromRestAsync<V2.UserSession>(new HttpRequestMessage(HttpMethod.Get, ManagementUri + id + "/userSessions?api-version=2024-04-03"), log);
            if (log) Log.Info(string.Format("Working on session host. Session count: {0}", userSessions?.Count));
            return userSessions;
        }

        /// <summary>
        /// userMessage.Id must be the user session's resource id, because sendMessage is appended
        /// to it. The whole userMessage is passed as the payload argument.
        /// </summary>
        public static async Task<V2.UserMessage> SendRestUserMessageAsync(V2.UserMessage userMessage, bool log = true)
        {
            return await WorkRestResourceFromRestAsync<V2.UserMessage>(new HttpRequestMessage(HttpMethod.Post, ManagementUri + userMessage.Id + "/sendMessage?api-version=2024-04-03"), userMessage, log);
        }

        public static async Task<V2.UserSession> DisconnectRestUserSessionAsync(string id, bool log = true)
        {
            // Disconnect is a POST action on the session resource with no payload.
            return await WorkRestResourceFromRestAsync<V2.UserSession>(new HttpRequestMessage(HttpMethod.Post, ManagementUri + id + "/disconnect?api-version=2024-04-03"), null, log);
        }

        public static async Task<V2.UserSession> LogoffRestUserSessionAsync(string id, bool log = true)
        {
            // Log-off is a DELETE of the user session resource itself, with Force=True in the
            // query string and no payload.
            return await WorkRestResourceFromRestAsync<V2.UserSession>(new HttpRequestMessage(HttpMethod.Delete, ManagementUri + id + "?api-version=2024-04-03&Force=True"), null, log);
        }

        public static V2.Workspace PutRestWorkspace(V2.Workspace workspace, bool log = true)
        {
            // The null-conditional only protects the log text. The next line dereferences
            // workspace.Id, so workspace must not be null.
            if (log) Log.Info("Working on workspace " + workspace?.Name);
            return WorkRestResourceFromRest<V2.Workspace>(new HttpRequestMessage(HttpMethod.Put, ManagementUri + workspace.Id + "?api-version=2024-04-03"), workspace, log);
        }

        public static V2.RegistrationInfo PostRestRegistrationTokenNew(V2.HostPool hostPool, bool log = true)
        {
            if (log) Log.Info("Working on hostPool " + hostPool?.Name);
            // This URL is built differently from the others. Leading slashes are trimmed and
            // exactly one is re-added, so "/subscriptions/x" and "subscriptions/x" both yield
            // ManagementUri + "/subscriptions/x". The POST carries no body, and the returned
            // RegistrationInfo holds whatever the service sends back.
            return WorkRestResourceFromRest<V2.RegistrationInfo>(new HttpRequestMessage(HttpMethod.Post, ManagementUri + "/" + hostPool.Id.TrimStart('/') + "/retrieveRegistrationToken?api-version=2024-04-03"), null, log);
        }

        public static V2.HostPool PutRestHostPool(V2.HostPool hostPool, bool log = true)
        {
            if (log) Log.Info("Working on host pool " + hostPool?.Name);
            // PUT sends the whole hostPool object as the full resource definition at its Id.
            return WorkRestResourceFromRest<V2.HostPool>(new HttpRequestMessage(HttpMethod.Put, ManagementUri + hostPool.Id + "?api-version=2024-04-03"), hostPool, log);
        }

        public static V2.HostPool PatchRestHostPool(V2.HostPool hostPool, bool log = true)
        {
            if (log) Log.Info("Working on host pool " + hostPool?.Name);
            // Uses the same object as the PUT above but sends it as PATCH, whose HTTP meaning is a
            // partial update. The PATCH verb is built from its name string, as it is in the
            // session host and desktop updates below.
            return WorkRestResourceFromRest<V2.HostPool>(new HttpRequestMessage(new HttpMethod("PATCH"), ManagementUri + hostPool.Id + "?api-version=2024-04-03"), hostPool, log);
        }

        public static V2.SessionHost PutRestSessionHost(V2.SessionHost sessionHost, bool log = true)
        {
            if (log) Log.Info("Working on session host " + sessionHost?.Name);
            // Despite the Put name, this sends PATCH with Force=True. The async variant below
            // builds the identical request.
            return WorkRestResourceFromRest<V2.SessionHost>(new HttpRequestMessage(new HttpMethod("PATCH"), ManagementUri + sessionHost.Id + "?api-version=2024-04-03&Force=True"), sessionHost, log);
        }

        public static async Task<V2.SessionHost> PutRestSessionHostAsync(V2.SessionHost sessionHost, bool log = true)
        {
            if (log) Log.Info("Working on session host " + sessionHost?.Name);
            return await WorkRestResourceFromRestAsync<V2.SessionHost>(new HttpRequestMessage(new HttpMethod("PATCH"), ManagementUri + sessionHost.Id + "?api-version=2024-04-03&Force=True"), sessionHost, log);
        }

        public static V2.AppGroup PutRestAppGroup(V2.AppGroup appGroup, bool log = true)
        {
            if (log) Log.Info("Working on app group " + appGroup?.Name);
            return WorkRestResourceFromRest<V2.AppGroup>(new HttpRequestMessage(HttpMethod.Put, ManagementUri + appGroup.Id + "?api-version=2024-04-03"), appGroup, log);
        }

        public static V2.Desktop PutRestDesktop(V2.Desktop desktop, bool log = true)
        {
            if (log) Log.Info("Working on app " + desktop?.Name);
            // false is passed for log, so the helper's own logging is suppressed for this call.
            // Only the message above, governed by the caller's flag, is written.
            V2.Desktop desktopPatched = WorkRestResourceFromRest<V2.Desktop>(new HttpRequestMessage(new HttpMethod("PATCH"), ManagementUri + desktop.Id + "?api-version=2024-04-03"), desktop, false);

            // this is a workaround for a bug in the REST api with hidden apps
            if (desktopPatched.Id == null)
            {
                // Recovery path used when the PATCH response has no Id.
                // GetAppGroupPathFromResourceId derives the owning application group from the
                // desktop id. That group's desktops are listed, and the one with exactly the same
                // Id is returned. The result is null if the listing failed or no desktop matches.
                var apps = GetRestDesktopsByAppGroup(GetAppGroupPathFromResourceId(desktop.Id));
                return apps?.FirstOrDefault(n => n.Id == desktop.Id);
            }
            return desktopPatched;
        }

        public static V2.App PutRestApp(V2.App app, bool log = true)
        {
            if (log) Log.Info("Working on app " + app?.Name);
            // Same pattern as PutRestDesktop, but with PUT. The helper runs with log false, and
            // its result is checked for a missing Id before being returned.
            V2.App appPut = WorkRestResourceFromRest<V2.App>(new HttpRequestMessage(HttpMethod.Put, ManagementUri + app.Id + "?api-version=2024-04-03"), app, false);
            // this is a workaround for a bug in the REST api with hidden apps
            if (appPut.Id == null)
            {
                // Re-reads the app by listing every application in its group and picking the entry
                // whose Id equals the one sent. The result is null when the list is null or holds
                // no match.
                var apps = GetRestAppsByAppGroup(GetAppGroupPathFromResourceId(app.Id));
                return apps?.FirstOrDefault(n => n.Id == app.Id);
            }
            return appPut;
        }

        public static bool RemoveRestHostPool(V2.HostPool hostPool, bool log = true)
        {
            if (log) Log.Info("Removing host pool " + hostPool?.Name);
            // DELETE without a body. The bool generic argument makes the helper's result this
            // method's return value. The other Remove methods follow the same shape for their
            // resource types.
            return WorkRestResourceFromRest<bool>(new HttpRequestMessage(HttpMethod.Delete, ManagementUri + hostPool.Id + "?api-version=2024-04-03"), null, log);
        }

        public static bool RemoveRestWorkspace(V2.Workspace workspace, bool log = true)
        {
            if (log) Log.Info("Removing workspace " + workspace?.Name);
            return WorkRestResourceFromRest<bool>(new HttpRequestMessage(HttpMethod.Delete, ManagementUri + workspace.Id + "?api-version=2024-04-03"), null, log);
        }

        public static bool RemoveRestSessionHost(V2.SessionHost sessionHost, bool log = true)
        {
            if (log) Log.Info("Removing session host " + sessionHost?.Name);
            return WorkRestResourceFromRest<bool>(new HttpRequestMessage(HttpMethod.Delete, ManagementUri + sessionHost.Id + "?api-version=2024-04-03"), null, log);
        }

        public static async Task<bool> RemoveRestSessionHostAsync(V2.SessionHost sessionHost, bool log = true)
        {
            if (log) Log.Info("Removing session host " + sessionHost?.Name);
            // Async form of RemoveRestSessionHost. It builds the same DELETE URL without Force,
            // unlike the PATCH calls above.
            return await WorkRestResourceFromRestAsync<bool>(new HttpRequestMessage(HttpMethod.Delete, ManagementUri + sessionHost.Id + "?api-version=2024-04-03"), null, log);
        }

        public static bool RemoveRestAppGroup(V2.AppGroup appGroup, bool log = true)
        {
            if (log) Log.Info("Removing app group " + appGroup?.Name);
            return WorkRestResourceFromRest<bool>(new HttpRequestMessage(HttpMethod.Delete, ManagementUri + appGroup.Id + "?api-version=2024-04-03"), null, log);
        }

        public static bool RemoveRestApp(V2.App app, bool log = true)
        {
            if (log) Log.Info("Removing app " + app?.Name);
            return WorkRestResourceFromRest<bool>(new HttpRequestMessage(HttpMethod.Delete, ManagementUri + app.Id + "?api-version=2024-04-03"), null, log);
        }

        public static bool RemoveRestDesktop(V2.Desktop desktop, bool log = true)
        {
            if (log) Log.Info("Removing desktop " + desktop?.Name);
            return WorkRestResourceFromRest<bool>(new HttpRequestMessage(HttpMethod.Delete, ManagementUri + desktop.Id + "?api-version=2024-04-03"), null, log);
        }

        public static V2.HostPool GetRestHostPool(V2.HostPool hostPool, bool log = true)
        {
            if (log) Log.Info("Reading host pool " + hostPool?.Name);
            // Re-reads current server state by Id only. The Name of the argument is used just for
            // the log, and the other fields passed in are ignored.
            return WorkRestResourceFromRest<V2.HostPool>(new HttpRequestMessage(HttpMethod.Get, ManagementUri + hostPool.Id + "?api-version=2024-04-03"), null, log);
        }

        public static V2.Workspace GetRestWorkspace(V2.Workspace workspace, bool log = true)
        {
            if (log) Log.Info("Reading workspace " + workspace?.Name);
            return WorkRestResourceFromRest<V2.Workspace>(new HttpRequestMessage(HttpMethod.Get, ManagementUri + workspace.Id + "?api-version=2024-04-03"), null, log);
        }

        public static V2.SessionHost GetRestSessionHost(V2.SessionHost sessionHost, bool log = true)
        {
            if (log) Log.Info("Reading session host " + sessionHost?.Name);
            return WorkRestResourceFromRest<V2.SessionHost>(new HttpRequestMessage(HttpMethod.Get, ManagementUri + sessionHost.Id + "?api-version=2024-04-03"), null, log);
        }

        public static V2.AppGroup GetRestAppGroup(V2.AppGroup appGroup, bool log = true)
        {
            if (log) Log.Info("Reading app group " + appGroup?.Name);
            return WorkRestResourceFromRest<V2.AppGroup>(new HttpRequestMessage(HttpMethod.Get, ManagementUri + appGroup.Id + "?api-version=2024-04-03"), null, log);
        }

        public static V2.App GetRestApp(V2.App app, bool log = true)
        {
            if (log) Log.Info("Reading app " + app?.Name);
            return WorkRestResourceFromRest<V2.App>(new HttpRequestMessage(HttpMethod.Get, ManagementUri + app.Id + "?api-version=2024-04-03"), null, log);
        }

        /// <summary>
        /// Chooses the credential set for the fluent RestClient. When AzResAlternativeAppId is null
        /// or empty, it uses AppId, AppSecret and TenantId. Otherwise it uses the alternative app
        /// id, secret and tenant, in both cases with AzureEnv. Any exception is logged and
        /// swallowed, so callers continue without knowing whether it succeeded.
        /// </summary>
        public static void GetRestClient()
        {
            try
            {
                AzureCredentials creds;
                if (string.IsNullOrEmpty(WVD.AzResAlternativeAppId))
                {
                    creds = SdkContext.AzureCredentialsFactory.FromServicePrincipal(AppId, AppSecret, TenantId, AzureEnv);
                }
                else
                {
                    creds = SdkContext.AzureCredentialsFactory.FromServicePrincipal(WVD.AzResAlternativeAppId, AzResAlternativeAppSecret, AzResAlternativeTenantId, AzureEnv);
                }
                // The fluent builder applies the same AzureEnv as the credentials, with basic HTTP
                // logging.
                RestClient.Configure().WithEnvironment(WVD.AzureEnv).WithLogLevel(HttpLoggingDelegatingHandler.Level.Basic).WithCredentials(creds).Build();

            }
            catch (Exception e)
            {
                Log.Error("Can not connect to Azure with service principal: " + e.Message);
            }
        }

        /// <summary>
        /// Blocking list reader. It sends the request and collects the value arrays of every page
        /// by following nextLink, then deserializes each collected item into T. It returns an empty
        /// list when a response has no value array and null when an exception occurs. Every exit
        /// path switches the MouseDonut off with the same log flag used to switch it on.
        /// </summary>
        private static List<T> GetListFromRest<T>(HttpRequestMessage httpRequestMessage, bool log = true)
        {
            MainWindow.MouseDonut mouseDonut = new MainWindow.MouseDonut();
            mouseDonut.On(log);
            try
            {
                // Runs once before paging starts. _accessTokenV2.Token is then read for each
                // page's Authorization header.
                RefreshWvdAuthentication(true);
                // Pages are gathered as untyped JSON items, so conversion to T happens once, after
                // the last page arrives.
                RestRootValue valueObject = new RestRootValue { value = new List<object>() };
                do
                {
                    // A fresh HttpClient is created and disposed for each page.
                    using (HttpClient httpClient = new HttpClient())
                    {
                        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessTokenV2.Token);
                        // ResponseHeadersRead returns once headers arrive, and the body is read on
                        // the next line. The status code is not inspected, so an error response
                        // reaches the JSON parse below like any other body.
                        HttpResponseMessage httpResponseMessage = httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead, System.Threading.CancellationToken.None).GetAwaiter().GetResult();
                        string response = httpResponseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        RestRootValue res = JsonConvert.DeserializeObject<RestRootValue>(response);

                        // A page without a value array ends the whole listing. Items already
                        // gathered from earlier pages are dropped. For example, page 1 with 100
                        // items followed by a page 2 without value returns an empty list, and the
                        // logged message points at authentication.
                        if (res?.value == null)
                        {
                            Log.Error("Cannot authenticate. Check the service principal configuration");
                            mouseDonut.Off(log);
                            return new List<T>();
                        }

                        // Paging trace: page 1 adds its items and stores its nextLink. A new
                        // request with the same method is built for that link, because a
                        // HttpRequestMessage cannot be sent twice. When a page has no nextLink,
                        // the request built with a null URI is never sent and the loop ends.
                        valueObject.value.AddRange(res.value);
                        valueObject.nextLink = res.nextLink;
                        httpRequestMessage = new HttpRequestMessage(httpRequestMessage.Method, valueObject.nextLink);
                    }
                } while (valueObject.nextLink != null);
                mouseDonut.Off(log);

                // A converter is registered for each V2 enum with its own DefaultValue. For
                // example, UpdateState gets Failed, HostPoolType gets Shared and SessionState gets
                // Unknown.
                JsonSerializerSettings settings = new JsonSerializerSettings();
                settings.Converters.Add(new StringEnumFailureConverter<V2.UpdateState>() { DefaultValue = V2.UpdateState.Failed });
                settings.Converters.Add(new StringEnumFailureConverter<V2.AppGroupResource>() { DefaultValue = V2.AppGroupResource.Desktop });
                settings.Converters.Add(new StringEnumFailureConverter<V2.SessionHostLoadBalancingAlgorithm>() { DefaultValue = V2.SessionHostLoadBalancingAlgorithm.BreadthFirst });
                settings.Converters.Add(new StringEnumFailureConverter<V2.PersonalDesktopAssignmentType>() { DefaultValue = V2.PersonalDesktopAssignmentType.Automatic });
                settings.Converters.Add(new StringEnumFailureConverter<V2.HostPoolType>() { DefaultValue = V2.HostPoolType.Shared });
                settings.Converters.Add(new StringEnumFailureConverter<V2.SessionHostStatus>() { DefaultValue = V2.SessionHostStatus.NeedsAssistance });
                settings.Converters.Add(new StringEnumFailureConverter<V2.CommandLineSetting>() { DefaultValue = V2.CommandLineSetting.Allow });
                settings.Converters.Add(new StringEnumFailureConverter<V2.SessionState>() { DefaultValue = V2.SessionState.Unknown });

                // Each collected item is a Json.NET object from the first pass. ToString renders
                // it back to JSON text, which is deserialized again as T, this time with the enum
                // converters applied.
                return valueObject.value.Select(item => JsonConvert.DeserializeObject<T>(((object)item).ToString(), settings)).ToList();
            }
            catch (Exception e)
            {
                // Logging is optional, but _lastException is always recorded. Returning null here
                // lets callers tell a failed request apart from the empty list returned at the
                // missing-value check.
                if (log) Log.Error("Error while reading data directly from the Azure REST-api: " + e.Message);
                _lastException = e;
                mouseDonut.Off(log);
                return null;
            }
        }

        /// <summary>
        /// Awaiting counterpart of GetListFromRest with the same paging and conversion. It differs
        /// in one way: a page whose body has no value array is skipped instead of ending the
        /// listing, so items from other pages are kept.
        /// </summary>
        private static async Task<List<T>> GetListFromRestAsync<T>(HttpRequestMessage httpRequestMessage, bool log = true)
        {
            MainWindow.MouseDonut mouseDonut = new MainWindow.MouseDonut();
            mouseDonut.On(log);
            try
            {
                RefreshWvdAuthentication(true);
                RestRootValue valueObject = new RestRootValue { value = new List<object>() };
                do
                {
                    using (HttpClient httpClient = new HttpClient())
                    {
                        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _accessTokenV2.Token);
                        HttpResponseMessage httpResponseMessage = await httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead, System.Threading.CancellationToken.None);
                        string response = await httpResponseMessage.Content.ReadAsStringAsync();
                        RestRootValue res = JsonConvert.DeserializeObject<RestRootValue>(response);
                        // Only pages that carry a value array contribute items. Paging still
                        // continues from this page's nextLink.
                        if (res?.value != null)
                        {
                            valueObject.value.AddRange(res.value);
                        }

                        // If the body does not parse to an object at all, res is null and reading
                        // nextLink throws. The catch below then returns null.
                        valueObject.nextLink = res.nextLink;
                        httpRequestMessage = new HttpRequestMessage(httpRequestMessage.Method, valueObject.nextLink);
                    }
                } while (valueObject.nextLink != null);
                mouseDonut.Off(log);

                JsonSerializerSettings settings = new JsonSerializerSettings();
                settings.Converters.Add(new StringEnumFailureConverter<V2.UpdateState>() { DefaultValue = V2.UpdateState.Failed });
                settings.Converters.Add(new StringEnumFailureConverter<V2.AppGroupResource>() { DefaultValue = V2.AppGroupResource.Desktop });
                settings.Converters.Add(new StringEnumFailureConverter<V2.SessionHostLoadBalancingAlgorithm>() { DefaultValue = V2.SessionHostLoadBalancingAlgorithm.BreadthFirst });
                settings.Converters.Add(new StringEnumFailureConverter<V2.PersonalDesktopAssignmentType>() { DefaultValue = V2.PersonalDesktopAssignmentType.Automatic });
                settings.Converters.Add(new StringEnumFailureConverter<V2.HostPoolType>() { DefaultValue = V2.HostPoolType.Shared });
                settings.Converters.Add(new StringEnumFailureConverter<V2.SessionHostStatus>() { DefaultValue = V2.SessionHostStatus.NeedsAssistance });
                settings.Converters.Add(new StringEnumFailureConverter<V2.CommandLineSetting>() { DefaultValue = V2.CommandLineSetting.Allow });
                settings.Converters.Add(new StringEnumFailureConverter<V2.SessionState>() { DefaultValue = V2.SessionState.Unknown });

                // Same two-pass conversion as the synchronous version, using the same converter
                // defaults.
                return valueObject.value.Select(item => JsonConvert.DeserializeObject<T>(((object)item).ToString(), settings)).ToList();
            }
            catch (Exception e)
            {
                // The error path mirrors GetListFromRest: an optional log entry, _lastException
                // always set, the MouseDonut switched off, and null returned.
                if (log) Log.Error("Error while reading data directly from the Azure REST-api: " + e.Message);
                _lastException = e;
                mouseDonut.Off(log);
                return null;
            }
        }

     }
}
