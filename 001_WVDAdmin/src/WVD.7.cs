/*
 * Wraps the RDS management REST API and the in-memory tenant tree. The remote methods call
 * CheckAuthentication, build a resource URL from DeploymentUrl, the static TenantGroup and the
 * object's tenant, host pool and app group names, send it through the ExecHttp helpers, and turn
 * the JSON reply into model objects with Newtonsoft. Most calls come as a sync and async pair that
 * differ in page-size setting and in the extra sort argument. The lookup methods search the cached
 * RdsTenants hierarchy by Guid and return clones, so callers never edit cached objects directly.
 * The last method pairs a session host with an Azure VM from AzRes.Vms.
 */
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace WVDAdmin
{
    public partial class WVD
    {

        #region Public Functions

        /// <summary>
        /// Deletes one session host through the API and returns the helper's success flag;
        /// Force=True is part of the query string.
        /// </summary>
        public static bool RemoveRdsSessionHost(SessionHost sessionHost)
        {

            CheckAuthentication();
            return ExecHttpDelete(DeploymentUrl + "/RdsManagement/V1/TenantGroups/" + TenantGroup + "/Tenants/" + sessionHost.TenantName + "/HostPools/" + sessionHost.HostPoolName + "/SessionHosts/" + sessionHost.SessionHostName + "?Force=True", sessionHost, true);
        }

        public static async Task<bool> RemoveRdsSessionHostAsync(SessionHost sessionHost)
        {

            CheckAuthentication();
            // Same URL and arguments as the synchronous version, awaited through the async delete
            // helper.
            return await ExecHttpDeleteAsync(DeploymentUrl + "/RdsManagement/V1/TenantGroups/" + TenantGroup + "/Tenants/" + sessionHost.TenantName + "/HostPools/" + sessionHost.HostPoolName + "/SessionHosts/" + sessionHost.SessionHostName + "?Force=True", sessionHost, true);
        }

        /// <summary>
        /// Returns the host pool's registration token, creating one lasting retentionInDays days
        /// when none exists, and renewing it once it is within retentionInDaysMinimum days (plus a
        /// five-minute margin) of expiry.
        /// </summary>
        public static RegistrationInfo GetRdsSessionHostRegistration(HostPool hostPool, int retentionInDays = 3, int retentionInDaysMinimum = 1, bool forceRefresh = false)
        {
            CheckAuthentication();
            // Check if we need to refresh the token
            if (forceRefresh)
            {
                // A forced refresh first deletes the pool's registration infos, so the export GET
                // below comes back empty and the create branch runs.
                ExecHttpDelete(DeploymentUrl + "/RdsManagement/V1/TenantGroups/" + TenantGroup + "/Tenants/" + hostPool?.TenantName + "/HostPools/" + hostPool?.HostPoolName + "/RegistrationInfos", null, true);
            }
            // Get RegistrationInfo object for given HostPool or create new one
            string content = ExecHttpGet(DeploymentUrl + "/RdsManagement/V1/TenantGroups/" + TenantGroup + "/Tenants/" + hostPool?.TenantName + "/HostPools/" + hostPool?.HostPoolName + "/RegistrationInfos/actions/export", false);
            // Failures in the create or expiry check are logged, not thrown, and control still
            // reaches the final parse.
            try
            {
                // If API response was empty we need to create a new registration token
                if (string.IsNullOrEmpty(content))
                {
                    // The new token's expiry is set on the client from UTC now; with the default
                    // of 3, a call at 10:00 UTC on day 1 asks for expiry at 10:00 UTC on day 4.
                    RegistrationInfo registrationInfo = new RegistrationInfo
                    {
                        HostPoolName = hostPool.HostPoolName,
                        TenantName = hostPool.TenantName,
                        TenantGroupName = hostPool.TenantGroupName,
                        ExpirationTime = DateTime.UtcNow.AddDays(retentionInDays)
                    };
                    // On success the POST reply replaces content, so the parse at the end returns
                    // the newly created token.
                    Tuple<bool, string> response = ExecHttpPost(DeploymentUrl + "/RdsManagement/V1/TenantGroups/" + TenantGroup + "/Tenants/" + hostPool.TenantName + "/HostPools/" + hostPool.HostPoolName + "/RegistrationInfos", registrationInfo, true);
                    if (response.Item1)
                    {
                        content = response.Item2;
                    }
                    else
                    {
                        // Creation failed, so content keeps its empty value and the final parse
                        // has no token to return.
                        Log.Error(string.Format("A registration token with the given lifetime of {0} could not be acquired. The rollout will not be successful.", retentionInDays));
                    }
                }
                // We have an existing token, check if it is not expiring soon
                else
                {
                    // An existing token was exported, so only its expiry is read to decide whether
                    // it is still usable.
                    DateTime expirationTime = JsonConvert.DeserializeObject<RegistrationInfo>(content).ExpirationTime;
                    // Moves the expiry back by the minimum retention. Example with the default of
                    // 1: expiry day 5 12:00 becomes day 4 12:00.
                    expirationTime = expirationTime.AddDays(-retentionInDaysMinimum);
                    // Adds a five-minute margin before comparing with now. Continuing the example,
                    // the threshold is day 4 12:05, so any call after that renews the token.
                    if (expirationTime.AddMinutes(5.0) < DateTime.UtcNow)
                    {
                        Log.Info(string.Format("The current registration token will expire in less then {0} day. If you have existing Scale Sets in this host pool you may have to refresh the WVD token on the Scale Set (right-click). Resolving a new token...", retentionInDaysMinimum));
                        // Calls itself with forceRefresh set, which deletes the old token and
                        // creates a fresh one with the full retentionInDays lifetime.
                        return GetRdsSessionHostRegistration(hostPool, retentionInDays, retentionInDaysMinimum, forceRefresh: true);
                    }
                }
            }
            catch (Exception e)
            {
                // Only the exception message is logged; the method goes on to return whatever
                // content holds.
                Log.Error("An error occurred while gathering an WVD token from backend: " + e.Message);
            }
            // Runs outside the try block, so a reply that cannot be parsed here is not caught by
            // the handler above.
            return JsonConvert.DeserializeObject<RegistrationInfo>(content);
        }

        /// <summary>
        /// Reads one page of user sessions for a host pool using the synchronous page size and an
        /// empty LastEntry, sorted ascending by user principal name.
        /// </summary>
        public static List<UserSession> GetRdsUserSessions(string tenant, string hostPool)
        {
            // Check that we are still authenticated
            CheckAuthentication();

            // Gather sessions
            string str = ExecHttpGet(DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{tenant}/HostPools/{hostPool}/Sessions?PageSize={RdsApiPageSizeSync}&LastEntry=&SortField=UserPrincipalName&IsDescending=False&InitialSkip=0", true);
            // The reply is expected to be a JSON array of sessions.
            return JsonConvert.DeserializeObject<List<UserSession>>(str);
        }

        /// <summary>
        /// Async version: it uses RdsApiPageSize instead of RdsApiPageSizeSync, leaves out
        /// LastEntry, and passes the sort field to the helper as well as in the query.
        /// </summary>
        public static async Task<List<UserSession>> GetRdsUserSessionsAsync(string tenant, string hostPool)
        {
            // Check that we are still authenticated
            CheckAuthentication();

            // Gather sessions
            string defaultSort = "UserPrincipalName";
            string str = await ExecHttpGetAsync(DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{tenant}/HostPools/{hostPool}/Sessions?PageSize={RdsApiPageSize}&SortField={defaultSort}&IsDescending=False&InitialSkip=0", defaultSort, true);

            return JsonConvert.DeserializeObject<List<UserSession>>(str);
        }

        /// <summary>
        /// Lists a host pool's app groups sorted by name; the path has a trailing slash before the
        /// query string.
        /// </summary>
        public static List<AppGroup> GetRdsAppGroups(string tenant, string hostPool)
        {
            // Check that we are still authenticated
            CheckAuthentication();

            // Gather AppGroups
            string str = ExecHttpGet(DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{tenant}/HostPools/{hostPool}/AppGroups/?PageSize={RdsApiPageSizeSync}&LastEntry=&SortField=AppGroupName&IsDescending=False&InitialSkip=0", true);
            return JsonConvert.DeserializeObject<List<AppGroup>>(str);
        }

        /// <summary>
        /// Async version of the app group list; the page size and helper arguments differ as they
        /// do for sessions.
        /// </summary>
        public static async Task<List<AppGroup>> GetRdsAppGroupsAsync(string tenant, string hostPool)
        {
            // Check that we are still authenticated
            CheckAuthentication();

            // Gather AppGroups
            string defaultSort = "AppGroupName";
            string str = await ExecHttpGetAsync(DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{tenant}/HostPools/{hostPool}/AppGroups/?PageSize={RdsApiPageSize}&SortField={defaultSort}&IsDescending=False&InitialSkip=0", defaultSort, true);
            return JsonConvert.DeserializeObject<List<AppGroup>>(str);
        }

        /// <summary>
        /// Reads a single app group by name and parses the reply as one object rather than a list.
        /// </summary>
        public static AppGroup GetRdsAppGroupFromEndPoint(string tenant, string hostPool, string appGroupName)
        {
            CheckAuthentication();
            string str = ExecHttpGet(DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{tenant}/HostPools/{hostPool}/AppGroups/{appGroupName}?PageSize={RdsApiPageSizeSync}&LastEntry=&SortField=AppGroupName&IsDescending=False&InitialSkip=0", true);
            return JsonConvert.DeserializeObject<AppGroup>(str);
        }

        /// <summary>
        /// Async single app group read; an empty reply or one that cannot be parsed reaches the
        /// caller as the Newtonsoft result or exception.
        /// </summary>
        public static async Task<AppGroup> GetRdsAppGroupFromEndPointAsync(string tenant, string hostPool, string appGroupName)
        {
            CheckAuthentication();

            // Gather AppGroups
            string defaultSort = "AppGroupName";
            string str = await ExecHttpGetAsync(DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{tenant}/HostPools/{hostPool}/AppGroups/{appGroupName}?PageSize={RdsApiPageSize}&SortField={defaultSort}&IsDescending=False&InitialSkip=0", defaultSort, true);
            return JsonConvert.DeserializeObject<AppGroup>(str);
        }

        /// <summary>
        /// Sends the app group as a PATCH to its own URL, built from the object's tenant, pool and
        /// group names.
        /// </summary>
        public static bool SetRdsAppGroup(AppGroup appGroup)
        {
            // Check that we are still authenticated
            CheckAuthentication();

            // Set AppGroup
            Tuple<bool, string> response = ExecHttpPatch(DeploymentUrl + "/RdsManagement/V1/TenantGroups/" + TenantGroup + "/Tenants/" + appGroup.TenantName + "/HostPools/" + appGroup.HostPoolName + "/AppGroups/" + appGroup.AppGroupName, appGroup, true);
            // Only the success flag is returned; the body of the reply is dropped.
            return response.Item1;
        }

        /// <summary>
        /// Creates an app group with a POST to the URL named after the new group.
        /// </summary>
        public static AppGroup NewRdsAppGroup(AppGroup appGroup)
        {
            // Check that we are still authenticated
            CheckAuthentication();

            // Create new AppGroup
            Tuple<bool, string> response = ExecHttpPost(DeploymentUrl + "/RdsManagement/V1/TenantGroups/" + TenantGroup + "/Tenants/" + appGroup.TenantName + "/HostPools/" + appGroup.HostPoolName + "/AppGroups/" + appGroup.AppGroupName, appGroup, true);
            // Returns null on failure so callers can tell a failed create from a created object.
            if (!response.Item1)
            {
                return null;
            }

            // On success the server's JSON is parsed, so the caller gets the service's view of the
            // group rather than the object it passed in.
            return JsonConvert.DeserializeObject<AppGroup>(response.Item2);
        }

        /// <summary>
        /// Deletes an app group with Force=True and returns the helper's flag.
        /// </summary>
        public static bool RemoveRdsAppGroup(AppGroup appGroup)
        {
            // Check that we are still authenticated
            CheckAuthentication();

            // Remove AppGroup
            return ExecHttpDelete(DeploymentUrl + "/RdsManagement/V1/TenantGroups/" + TenantGroup + "/Tenants/" + appGroup.TenantName + "/HostPools/" + appGroup.HostPoolName + "/AppGroups/" + appGroup.AppGroupName + "?Force=True", appGroup, true);
        }

        /// <summary>
        /// Lists the remote apps of one app group, sorted by app name.
        /// </summary>
        public static List<RemoteApp> GetRdsRemoteApps(string tenant, string hostPool, string appGroup)
        {
            // Check that we are still authenticated
            CheckAuthentication();

            // Gather RemoteApps
            string str = ExecHttpGet(DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{tenant}/HostPools/{hostPool}/AppGroups/{appGroup}/RemoteApps/?PageSize={RdsApiPageSizeSync}&LastEntry=&SortField=RemoteAppName&IsDescending=False&InitialSkip=0", true);
            return JsonConvert.DeserializeObject<List<RemoteApp>>(str);
        }

        /// <summary>
        /// Async remote app list, with the same page-size and sort-argument differences as the
        /// other async lists.
        /// </summary>
        public static async Task<List<RemoteApp>> GetRdsRemoteAppsAsync(string tenant, string hostPool, string appGroup)
        {
            // Check that we are still authenticated
            CheckAuthentication();

            // Gather RemoteApps
            string defaultSort = "RemoteAppName";
            string str = await ExecHttpGetAsync(DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{tenant}/HostPools/{hostPool}/AppGroups/{appGroup}/RemoteApps/?PageSize={RdsApiPageSize}&SortField={defaultSort}&IsDescending=False&InitialSkip=0", defaultSort, true);
            return JsonConvert.DeserializeObject<List<RemoteApp>>(str);
        }

        /// <summary>
        /// Updates a remote app with a PATCH to the URL built from its own tenant, pool, group and
        /// app names.
        /// </summary>
        public static bool SetRdsRemoteApp(RemoteApp remoteApp)
        {
            // Check that we are still authenticated
            CheckAuthentication();

            // Set RemoteApp
            Tuple<bool, string> response = ExecHttpPatch(DeploymentUrl + "/RdsManagement/V1/TenantGroups/" + TenantGroup + "/Tenants/" + remoteApp.TenantName + "/HostPools/" + remoteApp.HostPoolName + "/AppGroups/" + remoteApp.AppGroupName + "/RemoteApps/" + remoteApp.RemoteAppName, remoteApp, true);
            return response.Item1;
        }

        /// <summary>
        /// Creates a remote app; returns null on failure, otherwise the parsed reply.
        /// </summary>
        public static RemoteApp NewRdsRemoteApp(RemoteApp remoteApp)
        {
            // Check that we are still authenticated
            CheckAuthentication();

            // Set RemoteApp
            Tuple<bool, string> response = ExecHttpPost(DeploymentUrl + "/RdsManagement/V1/TenantGroups/" + TenantGroup + "/Tenants/" + remoteApp.TenantName + "/HostPools/" + remoteApp.HostPoolName + "/AppGroups/" + remoteApp.AppGroupName + "/RemoteApps/" + remoteApp.RemoteAppName, remoteApp, true);
            if (!response.Item1)
            {
                return null;
            }

            return JsonConvert.DeserializeObject<RemoteApp>(response.Item2);
        }

        /// <summary>
        /// Deletes a remote app with Force=True.
        /// </summary>
        public static bool RemoveRdsRemoteApp(RemoteApp remoteApp)
        {
            // Check that we are still authenticated
            CheckAuthentication();

            // Remove RemoteApp
            return ExecHttpDelete(DeploymentUrl + "/RdsManagement/V1/TenantGroups/" + TenantGroup + "/Tenants/" + remoteApp.TenantName + "/HostPools/" + remoteApp.HostPoolName + "/AppGroups/" + remoteApp.AppGroupName + "/RemoteApps/" + remoteApp.RemoteAppName + "?Force=True", remoteApp, true);
        }

        /// <summary>
        /// Each app group has one desktop resource, so this reads a single object at the /Desktop
        /// path with no paging.
        /// </summary>
        public static RemoteDesktop GetRdsRemoteDesktop(string tenant, string hostPool, string appGroup)
        {
            // Check that we are still authenticated
            CheckAuthentication();

            // Gather RemoteDesktop
            string str = ExecHttpGet(DeploymentUrl + "/RdsManagement/V1/TenantGroups/" + TenantGroup + "/Tenants/" + tenant + "/HostPools/" + hostPool + "/AppGroups/" + appGroup + "/Desktop", true);
            return JsonConvert.DeserializeObject<RemoteDesktop>(str);
        }

        /// <summary>
        /// The async helper takes a filter argument, so an empty string is passed because this
        /// reply is a single object.
        /// </summary>
        public static async Task<RemoteDesktop> GetRdsRemoteDesktopAsync(string tenant, string hostPool, string appGroup)
        {
            // Check that we are still authenticated
            CheckAuthentication();

            // Gather RemoteDesktop
            string jsonPathFilter = "";
            string str = await ExecHttpGetAsync(DeploymentUrl + "/RdsManagement/V1/TenantGroups/" + TenantGroup + "/Tenants/" + tenant + "/HostPools/" + hostPool + "/AppGroups/" + appGroup + "/Desktop", jsonPathFilter, true);
            return JsonConvert.DeserializeObject<RemoteDesktop>(str);
        }

        /// <summary>
        /// Updates the desktop resource and returns only the success flag.
        /// </summary>
        public static bool SetRdsRemoteDesktop(RemoteDesktop remoteDesktop)
        {
            // Check that we are still authenticated
            CheckAuthentication();

            // Set RemoteDesktop
            Tuple<bool, string> response = ExecHttpPatch(DeploymentUrl + "/RdsManagement/V1/TenantGroups/" + TenantGroup + "/Tenants/" + remoteDesktop.TenantName + "/HostPools/" + remoteDesktop.HostPoolName + "/AppGroups/" + remoteDesktop.AppGroupName + "/Desktop", remoteDesktop, true);
            return response.Item1;
        }

        /// <summary>
        /// Lists users assigned to an app group. The synchronous page size is used, and there is no
        /// async twin here.
        /// </summary>
        public static List<ManagedUser> GetRdsManagedUsers(string tenant, string hostPool, string appGroup)
        {
            // Check that we are still authenticated
            CheckAuthentication();

            // Gather Users
            string str = ExecHttpGet(DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{TenantGroup}/Tenants/{tenant}/HostPools/{hostPool}/AppGroups/{appGroup}/AssignedUsers?PageSize={RdsApiPageSizeSync}&LastEntry=&SortField=UserPrincipalName&IsDescending=False&InitialSkip=0", true);
            return JsonConvert.DeserializeObject<List<ManagedUser>>(str);
        }

        /// <summary>
        /// Sends a message to one session. The tenant group in the URL comes from the message
        /// itself, not the static TenantGroup.
        /// </summary>
        public static bool SendRdsUserMessage(UserMessage userMessage)
        {
            // Check that we are still authenticated
            CheckAuthentication();

            // Send message
            Tuple<bool, string> response = ExecHttpPost(DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{userMessage.TenantGroupName}/Tenants/{userMessage.TenantName}/HostPools/{userMessage.HostPoolName}/SessionHosts/{userMessage.SessionHostName}/Sessions/{userMessage.SessionId}/actions/send-message-user?MessageTitle={Uri.EscapeDataString(userMessage.MessageTitle)}&MessageBody={Uri.EscapeDataString(userMessage.MessageBody)}", "{\"Headers\":[{\"Key\":\"Content-Type\",\"Value\":[\"text/plain; charset=utf-8\"]}]}", true);
            return response.Item1;
        }

        /// <summary>
        /// Async version; it builds the same URL and fixed body.
        /// </summary>
        public static async Task<bool> SendRdsUserMessageAsync(UserMessage userMessage)
        {
            // Check that we are still authenticated
            CheckAuthentication();

            // Send message
            Tuple<bool, string> response = await ExecHttpPostAsync(DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{userMessage.TenantGroupName}/Tenants/{userMessage.TenantName}/HostPools/{userMessage.HostPoolName}/SessionHosts/{userMessage.SessionHostName}/Sessions/{userMessage.SessionId}/actions/send-message-user?MessageTitle={Uri.EscapeDataString(userMessage.MessageTitle)}&MessageBody={Uri.EscapeDataString(userMessage.MessageBody)}", "{\"Headers\":[{\"Key\":\"Content-Type\",\"Value\":[\"text/plain; charset=utf-8\"]}]}", true);
            return response.Item1;
        }

        /// <summary>
        /// Forces a logoff of one session with Force=True, using the session's own tenant group,
        /// tenant, pool, host and id.
        /// </summary>
        public static bool LogoffRdsUserMessage(UserSession userSession)
        {
            // Check that we are still authenticated
            CheckAuthentication();

            // Send logoff message
            Tuple<bool, string> response = ExecHttpPost(DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{userSession.TenantGroupName}/Tenants/{userSession.TenantName}/HostPools/{userSession.HostPoolName}/SessionHosts/{userSession.SessionHostName}/Sessions/{userSession.SessionId}/actions/logoff-user?Force=True", "{\"Headers\":[{\"Key\":\"Content-Type\",\"Value\":[\"text/plain; charset=utf-8\"]}]}", true);
            return response.Item1;
        }

        /// <summary>
        /// Async logoff using the same URL and fixed body.
        /// </summary>
        public static async Task<bool> LogoffRdsUserMessageAsync(UserSession userSession)
        {
            // Check that we are still authenticated
            CheckAuthentication();

            // Send logoff message
            Tuple<bool, string> response = await ExecHttpPostAsync(DeploymentUrl + $"/RdsManagement/V1/TenantGroups/{userSession.TenantGroupName}/Tenants/{userSession.TenantName}/HostPools/{userSession.HostPoolName}/SessionHosts/{userSession.SessionHostName}/Sessions/{userSession.SessionId}/actions/logoff-user?Force=True", "{\"Headers\":[{\"Key\":\"Content-Type\",\"Value\":[\"text/plain; charset=utf-8\"]}]}", true);
            return response.Item1;
        }


        /// <summary>
        /// Finds the cached session host for a session by hashing the lowercased
        /// "TenantPath/HostPoolName/SessionHostName" path; a host matches only if its Uuid equals
        /// that hash read as a Guid.
        /// </summary>
        public static SessionHost GetRdsSessionHost(UserSession userSession)
        {
            if (userSession != null)
            {
                // The result is cloned, so changes to it do not reach the cached tree.
                return GetRdsSessionHost(GetMd5Hash((userSession.TenantPath + "/" + userSession.HostPoolName + "/" + userSession.SessionHostName).ToLower()))?.Clone();
            }
            Log.Warning("Got an invalid userSession with value null");
            return null;
        }

        /// <summary>
        /// Walks every tenant's pools and their session hosts and returns a clone of the first host
        /// whose Uuid matches; a uuid string that does not parse gives null.
        /// </summary>
        public static SessionHost GetRdsSessionHost(string uuid)
        {
            Guid uuidGuid;
            if (Guid.TryParse(uuid, out uuidGuid))
            {
                // Where returns a sequence, empty when nothing matches, so a miss is seen by
                // FirstOrDefault, which yields null.
                IEnumerable<SessionHost> sessionHosts = RdsTenants.SelectMany((RdsTenant tenant) => tenant.HostPools).SelectMany((HostPool pool) => pool.SessionHosts).Where((SessionHost host) => host.Uuid == uuidGuid);
                if (sessionHosts != null)
                {
                    return sessionHosts.FirstOrDefault()?.Clone();
                }

                return null;
            }
            return null;
        }

        /// <summary>
        /// Same search over every pool's user sessions; the query runs only when FirstOrDefault
        /// enumerates it.
        /// </summary>
        public static UserSession GetRdsUSerSession(string uuid)
        {
            Guid uuidGuid;
            if (Guid.TryParse(uuid, out uuidGuid))
            {
                IEnumerable<UserSession> userSessions = RdsTenants.SelectMany((RdsTenant tenant) => tenant.HostPools).SelectMany((HostPool pool) => pool.UserSessions).Where((UserSession session) => session.Uuid == uuidGuid);
                if (userSessions != null)
                {
                    return userSessions.FirstOrDefault()?.Clone();
                }

                return null;
            }
            return null;
        }

        /// <summary>
        /// Copies all sessions of one tenant into selectable wrappers. An unparsable uuid gives
        /// null, while an unknown tenant gives an empty list, so callers can tell the two cases
        /// apart.
        /// </summary>
        public static IEnumerable<UserSessionSelectable> GetRdsUSerSessions(string tenantUuid)
        {
            Guid uuidGuid;
            if (Guid.TryParse(tenantUuid, out uuidGuid))
            {
                // The null-conditional makes userSessions null when no tenant has this uuid,
                // instead of throwing.
                IEnumerable<UserSession> userSessions = RdsTenants.FirstOrDefault((RdsTenant tenant) => tenant.Uuid == uuidGuid)?.HostPools.SelectMany((HostPool pool) => pool.UserSessions);
                List<UserSessionSelectable> result = new List<UserSessionSelectable>();
                if (userSessions != null)
                {
                    foreach (UserSession session in userSessions)
                    {
                        // CloneFrom copies each cached session into a new wrapper, so selection
                        // state set by the caller stays out of the cache.
                        UserSessionSelectable selectable = new UserSessionSelectable();
                        selectable.CloneFrom(session);
                        result.Add(selectable);
                    }
                }
                return result;
            }
            return null;
        }

        /// <summary>
        /// Finds the app group that owns a desktop by hashing
        /// "TenantPath/HostPoolName/AppGroupName" in lowercase.
        /// </summary>
        public static AppGroup GetRdsAppGroup(RemoteDesktop remoteDesktop)
        {
            // An empty RemoteDesktopName is rejected too, and it logs the same warning as a null
            // desktop.
            if (remoteDesktop != null && !string.IsNullOrEmpty(remoteDesktop.RemoteDesktopName))
            {
                return GetRdsAppGroup(GetMd5Hash((remoteDesktop.TenantPath + "/" + remoteDesktop.HostPoolName + "/" + remoteDesktop.AppGroupName).ToLower()))?.Clone();
            }
            Log.Warning("Got an invalid remoteDesktop with value null");
            return null;
        }

        /// <summary>
        /// Same owner lookup for a remote app; the key is built from the same three path parts.
        /// </summary>
        public static AppGroup GetRdsAppGroup(RemoteApp remoteApp)
        {
            if (remoteApp != null)
            {
                return GetRdsAppGroup(GetMd5Hash((remoteApp.TenantPath + "/" + remoteApp.HostPoolName + "/" + remoteApp.AppGroupName).ToLower()))?.Clone();
            }
            Log.Warning("Got an invalid remoteApp with value null");
            return null;
        }

        /// <summary>
        /// Searches the app groups of every pool for a Guid match and returns a clone or null.
        /// </summary>
        public static AppGroup GetRdsAppGroup(string uuid)
        {
            Guid uuidGuid;
            if (Guid.TryParse(uuid, out uuidGuid))
            {
                IEnumerable<AppGroup> appGroups = RdsTenants.SelectMany((RdsTenant tenant) => tenant.HostPools).SelectMany((HostPool pool) => pool.AppGroups).Where((AppGroup group) => group.Uuid == uuidGuid);
                if (appGroups != null)
                {
                    return appGroups.FirstOrDefault()?.Clone();
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Flattens tenants, pools, app groups and remote apps to find one app by Guid.
        /// </summary>
        public static RemoteApp GetRdsRemoteApp(string uuid)
        {
            Guid uuidGuid;
            if (Guid.TryParse(uuid, out uuidGuid))
            {
                IEnumerable<RemoteApp> remoteApps = RdsTenants.SelectMany((RdsTenant tenant) => tenant.HostPools).SelectMany((HostPool pool) => pool.AppGroups).SelectMany((AppGroup group) => group.RemoteApps).Where((RemoteApp app) => app.Uuid == uuidGuid);
                if (remoteApps != null)
                {
                    return remoteApps.FirstOrDefault()?.Clone();
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Each app group contributes its single RemoteDesktop, and these are then filtered by
        /// Guid.
        /// </summary>
        public static RemoteDesktop GetRdsRemoteDesktop(string uuid)
        {
            Guid uuidGuid;
            if (Guid.TryParse(uuid, out uuidGuid))
            {
                IEnumerable<RemoteDesktop> remoteDesktops = RdsTenants.SelectMany((RdsTenant tenant) => tenant.HostPools).SelectMany((HostPool pool) => pool.AppGroups).Select((AppGroup group) => group.RemoteDesktop).Where((RemoteDesktop desktop) => desktop.Uuid == uuidGuid);
                if (remoteDesktops != null)
                {
                    return remoteDesktops.FirstOrDefault()?.Clone();
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// The host pool key has only two parts, "TenantPath/HostPoolName", lowercased and hashed
        /// as in the lookups above.
        /// </summary>
        public static HostPool GetRdsHostPool(AppGroup appGroup)
        {
            if (appGroup != null)
            {
                return GetRdsHostPool(GetMd5Hash((appGroup.TenantPath + "/" + appGroup.HostPoolName).ToLower()))?.Clone();
            }
            Log.Warning("Got an invalid appGroup with value null");
            return null;
        }

        /// <summary>
        /// Same pool lookup, starting from a session host's tenant path and pool name.
        /// </summary>
        public static HostPool GetRdsHostPool(SessionHost sessionHost)
        {
            if (sessionHost != null)
            {
                return GetRdsHostPool(GetMd5Hash((sessionHost.TenantPath + "/" + sessionHost.HostPoolName).ToLower()))?.Clone();
            }
            Log.Warning("Got an invalid sessionHost with value null");
            return null;
        }

        /// <summary>
        /// Searches the pools of all tenants by Guid; as with the other lookups, a miss or a bad
        /// uuid returns null.
        /// </summary>
        public static HostPool GetRdsHostPool(string uuid)
        {
            Guid uuidGuid;
            if (Guid.TryParse(uuid, out uuidGuid))
            {
                IEnumerable<HostPool> hostPools = RdsTenants.SelectMany((RdsTenant tenant) => tenant.HostPools).Where((HostPool pool) => pool.Uuid == uuidGuid);
                if (hostPools != null)
                {
                    return hostPools.FirstOrDefault()?.Clone();
                }
                return null;
            }
            return null;
        }

        /// <summary>
        /// Pairs a session host with an Azure VM. The flag is true only when exactly one VM name
        /// matches.
        /// </summary>
        public static Tuple<Microsoft.Azure.Management.Compute.Fluent.IVirtualMachine, bool> GetAzVirtualMachine(SessionHost sessionHost)
        {
            if (sessionHost != null)
            {
                // Keeps the first DNS label, so "host01.example.local" is matched as "host01".
                string hostName = sessionHost.SessionHostName.Split('.')[0];
                // Both sides are lowercased, so "HOST01" and "host01" are treated as the same
                // name.
                List<Microsoft.Azure.Management.Compute.Fluent.IVirtualMachine> vms = AzRes.Vms.Where((Microsoft.Azure.Management.Compute.Fluent.IVirtualMachine vm) => vm.Name.ToLower() == hostName.ToLower()).ToList();
                // Successfully matched VM
                if (vms.Count == 1)
                {
                    // Exactly one match: that VM and true.
                    return new Tuple<Microsoft.Azure.Management.Compute.Fluent.IVirtualMachine, bool>(vms[0], true);
                }
                // Found a VM with similar name
                if (vms.Count > 1)
                {
                    // Several VMs share the name, so the first is returned with false and the
                    // caller can treat the match as uncertain.
                    return new Tuple<Microsoft.Azure.Management.Compute.Fluent.IVirtualMachine, bool>(vms[0], false);
                }
            }
            // Reached for a null session host or when no VM matches: a null VM with false.
            return new Tuple<Microsoft.Azure.Management.Compute.Fluent.IVirtualMachine, bool>(null, false);
        }

        #endregion
    }
}
