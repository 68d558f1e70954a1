/*
 * Talks to Azure for the admin tool: it keeps cached OAuth client-credential tokens for Azure
 * management, Microsoft Graph and a separate service token, and uses them to send direct REST
 * calls, query Graph, update VM scale set extensions and read Log Analytics keys. The REST helpers
 * call RefreshWvdAuthentication first and send _accessTokenV2 as a bearer token, so tokens are
 * renewed lazily before each request. Failures are mostly caught, logged and stored in the shared
 * _lastException, and callers get an empty object, false or null instead of an exception.
 * Resource-ID helpers split ARM IDs on '/' to pull out subscription, group and resource names.
 */
using Azure.Core;
using Azure.Identity;
using Azure.ResourceManager;
using Azure.ResourceManager.Compute.Models;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Compute.Fluent.Models;
using Microsoft.Azure.Management.Fluent;
using Microsoft.Azure.Management.Network.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Microsoft.Azure.Management.ResourceManager.Fluent.Authentication;
using Microsoft.Rest;
using Microsoft.Rest.Azure;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Resource = Microsoft.Azure.Management.ResourceManager.Fluent.Core.Resource;

namespace WVDAdmin
{
    public partial class WVD
    {
        #region Wvd Authentication

        #region Direct REST API
        /// <summary>
        /// Sends the request synchronously and returns the body deserialized as T. For T == bool no
        /// body is parsed: the result is true on a success status and false on any failure. On any
        /// other failure a new T() is returned, so callers can tell failure from an empty result
        /// only through _lastException.
        /// </summary>
        private static T WorkRestResourceFromRest<T>(HttpRequestMessage httpRequestMessage, object obj = null, bool log = true) where T : new()
        {
            new MainWindow.MouseDonut().On(log);
            try
            {
                // Renews _accessTokenV2 when it is within five minutes of expiry, so the header
                // below carries a current token.
                RefreshWvdAuthentication();
                var httpClient = new HttpClient
                { DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", _accessTokenV2.Token) } };

                if (obj != null)
                {
                    // When obj is given, it is sent as a UTF-8 JSON body on the caller's request
                    // message.
                    httpRequestMessage.Content = new StringContent(JsonConvert.SerializeObject(obj), Encoding.UTF8, "application/json");
                }

                // ResponseHeadersRead returns once the headers arrive, and the next line then
                // reads the whole body as a string.
                var response = httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead, CancellationToken.None).GetAwaiter().GetResult();
                var content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                if (!response.IsSuccessStatusCode)
                {
                    // Non-success statuses are turned into an exception carrying the status and
                    // body, so they take the same catch path as network errors.
                    throw new WebException(response.StatusCode + " - " + content);
                }

                if (typeof(T) == typeof(bool))
                    return (T)Convert.ChangeType(true, typeof(T));
                // Each V2 enum used in the responses gets a StringEnumFailureConverter configured
                // with a DefaultValue for that enum type.
                var serializersSettings = new JsonSerializerSettings
                {
                    Converters =
                    {
                        new StringEnumFailureConverter<V2.UpdateState> {DefaultValue = V2.UpdateState.Failed},
                        new StringEnumFailureConverter<V2.AppGroupResource> {DefaultValue = V2.AppGroupResource.Desktop},
                        new StringEnumFailureConverter<V2.SessionHostLoadBalancingAlgorithm>
                        {
                            DefaultValue = V2.SessionHostLoadBalancingAlgorithm.BreadthFirst
                        },
                        new StringEnumFailureConverter<V2.PersonalDesktopAssignmentType>
                        {
                            DefaultValue = V2.PersonalDesktopAssignmentType.Automatic
                        },
                        new StringEnumFailureConverter<V2.HostPoolType> {DefaultValue = V2.HostPoolType.Shared},
                        new StringEnumFailureConverter<V2.SessionHostStatus> {DefaultValue = V2.SessionHostStatus.NeedsAssistance},
                        new StringEnumFailureConverter<V2.CommandLineSetting> {DefaultValue = V2.CommandLineSetting.Allow},
                        new StringEnumFailureConverter<V2.SessionState> {DefaultValue = V2.SessionState.Unknown}
                    }
                };

                T day = JsonConvert.DeserializeObject<T>(content, serializersSettings);
                return day;
            }
            catch (Exception ex)
            {
                if (log)
                    Log.Error("Error while reading data directly from the Azure REST-API\n " + ex.Message);
                // Stored in shared static state so callers can inspect the last error after
                // receiving a default result.
                _lastException = ex;
                if (typeof(T) == typeof(bool))
                    return (T)Convert.ChangeType(false, typeof(T));

                return new T();
            }
            finally
            {
                // Runs on success and on failure, pairing the On call made at the start.
                new MainWindow.MouseDonut().Off(log);
            }
        }

        /// <summary>
        /// Async form of WorkRestResourceFromRest with the same request, parsing and failure rules.
        /// It awaits the send and read instead of blocking on them.
        /// </summary>
        private static async Task<T> WorkRestResourceFromRestAsync<T>(HttpRequestMessage httpRequestMessage, object obj = null, bool log = true) where T : new()
        {
            new MainWindow.MouseDonut().On(log);
            try
            {
                RefreshWvdAuthentication();
                var httpClient = new HttpClient
                { DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", _accessTokenV2.Token) } };

                if (obj != null)
                {
                    httpRequestMessage.Content = new StringContent(JsonConvert.SerializeObject(obj), Encoding.UTF8, "application/json");
                }

                var response = await httpClient.SendAsync(httpRequestMessage, HttpCompletionOption.ResponseHeadersRead, CancellationToken.None);
                var content = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    throw new WebException(response.StatusCode + " - " + content);
                }

                if (typeof(T) == typeof(bool))
                    return (T)Convert.ChangeType(true, typeof(T));
                var serializersSettings = new JsonSerializerSettings
                {
                    Converters =
                    {
                        new StringEnumFailureConverter<V2.UpdateState> {DefaultValue = V2.UpdateState.Failed},
                        new StringEnumFailureConverter<V2.AppGroupResource> {DefaultValue = V2.AppGroupResource.Desktop},
                        new StringEnumFailureConverter<V2.SessionHostLoadBalancingAlgorithm>
                        {
                            DefaultValue = V2.SessionHostLoadBalancingAlgorithm.BreadthFirst
                        },
                        new StringEnumFailureConverter<V2.PersonalDesktopAssignmentType>
                        {
                            DefaultValue = V2.PersonalDesktopAssignmentType.Automatic
                        },
                        new StringEnumFailureConverter<V2.HostPoolType> {DefaultValue = V2.HostPoolType.Shared},
                        new StringEnumFailureConverter<V2.SessionHostStatus> {DefaultValue = V2.SessionHostStatus.NeedsAssistance},
                        new StringEnumFailureConverter<V2.CommandLineSetting> {DefaultValue = V2.CommandLineSetting.Allow},
                        new StringEnumFailureConverter<V2.SessionState> {DefaultValue = V2.SessionState.Unknown}
                    }
                };


                var t = JsonConvert.DeserializeObject<T>(content, serializersSettings);
                return t;
            }
            catch (Exception ex)
            {
                if (log)
                    Log.Error("Error while reading data directly from the Azure REST-API\n " + ex.Message);
                _lastException = ex;
                if (typeof(T) == typeof(bool))
                    return (T)Convert.ChangeType(false, typeof(T));
                return new T();
            }
            finally
            {
                new MainWindow.MouseDonut().Off(log);
            }
        }
        #endregion
        /// <summary>
        /// ARM IDs look like
        /// "/subscriptions/s1/resourceGroups/rg1/providers/Microsoft.Compute/virtualMachines/vm1".
        /// Splitting on '/' gives a leading "" at index 0, so index 2 is "s1", index 4 is "rg1" and
        /// index 8 is "vm1". A null id or one that is too short yields "".
        /// </summary>
        private static string GetSubscriptionIdFromResourceId(string id)
        {
            var split = id?.Split('/');
            return split?.Length > 2 ? split[2] : "";
        }

        public static string GetResourceGroupNameFromResourceId(string id)
        {
            var split = id?.Split('/');
            return split?.Length > 4 ? split[4] : "";
        }

        /// <summary>
        /// Takes segment 8, which is the name of a top-level resource under a provider. For
        /// "/subscriptions/s1/resourceGroups/rg1/providers/Microsoft.Compute/virtualMachines/vm1"
        /// the result is "vm1".
        /// </summary>
        public static string GetVirtualMachineNameFromResourceId(string id)
        {
            var split = id?.Split('/');
            return split?.Length > 8 ? split[8] : "";
        }

        /// <summary>
        /// Rebuilds a resource group path from segments 2 and 4 of any resource ID beneath that
        /// group.
        /// </summary>
        public static string GetResourceGroupPathFromResourceId(string id)
        {
            return "/subscriptions/" + Helper.GetPartOfId(id, 2) + "/resourcegroups/" + Helper.GetPartOfId(id, 4);
        }

        /// <summary>
        /// Builds a host pool path from the subscription, the group and segment 8 of the given ID,
        /// so segment 8 must hold the host pool name.
        /// </summary>
        public static string GetHostPoolPathFromResourceId(string id)
        {
            return "/subscriptions/" + Helper.GetPartOfId(id, 2) + "/resourceGroups/" + Helper.GetPartOfId(id, 4) + "/providers/Microsoft.DesktopVirtualization/hostpools/" + Helper.GetPartOfId(id, 8);
        }

        public static string GetAppGroupPathFromResourceId(string id)
        {
            return "/subscriptions/" + Helper.GetPartOfId(id, 2) + "/resourceGroups/" + Helper.GetPartOfId(id, 4) + "/providers/Microsoft.DesktopVirtualization/applicationgroups/" + Helper.GetPartOfId(id, 8);
        }

        /// <summary>
        /// Looks up the subscription ID case-insensitively in the cached _restAzureSubscriptions
        /// list and returns "-" when nothing matches.
        /// </summary>
        public static string GetSubscriptionNameFromResourceId(string id)
        {
            var subscriptionId = GetSubscriptionIdFromResourceId(id);
            return _restAzureSubscriptions.FirstOrDefault(n => string.Equals(n.subscriptionId, subscriptionId, StringComparison.CurrentCultureIgnoreCase))?.displayName ?? "-";
        }

        /// <summary>
        /// Ignores spaces and case, so "West Europe" and "westeurope" compare equal.
        /// </summary>
        public static bool CompareLocations(string a, string b)
        {
            return string.Compare(a.Replace(" ", ""), b.Replace(" ", ""), StringComparison.InvariantCultureIgnoreCase) == 0;
        }

        private static IEnumerable<T> OrEmptyIfNull<T>(IEnumerable<T> source)
        {
            return source ?? Enumerable.Empty<T>();
        }

        /// <summary>
        /// ExpiresOn is in seconds since the Unix epoch. A missing token counts as 0, which is
        /// 1970, so the first call always requests a token. A token is renewed once fewer than five
        /// minutes remain.
        /// </summary>
        public static void RefreshWvdAuthentication(bool log = true)
        {
            try
            {
                var _accessTokenExpireTime = (new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).AddSeconds(_accessTokenV2?.ExpiresOn ?? 0);
                if (_accessTokenExpireTime.AddMinutes(-5) < DateTime.UtcNow) 
                {
                    var uri = "https://" + LoginUri + "/" + TenantId + "/oauth2/token";
                    // Client-credentials grant for the management resource. "%2F" is the
                    // URL-encoded trailing slash, and the secret is URL-encoded because it goes
                    // into a form body.
                    var requestParams = new StringContent("resource=" + ManagementCoreUri + "%2F&client_id=" + AppId + "&client_secret=" + WebUtility.UrlEncode(AppSecret) + "&grant_type=client_credentials", Encoding.UTF8, "application/x-www-form-urlencoded");

                    HttpClient client3 = new HttpClient();
                    var result = client3.PostAsync(uri, requestParams);
                    // The response is deserialized whatever its HTTP status; only an exception
                    // reaches the catch below.
                    _accessTokenV2 = JsonConvert.DeserializeObject<AccessToken>(result.GetAwaiter().GetResult().Content.ReadAsStringAsync().GetAwaiter().GetResult());
                    if (log)
                        Log.Info($"Refreshing authentication token. Now valid to {new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(_accessTokenV2.ExpiresOn)}");
                }
            }
            catch (Exception ex)
            {
                // On failure the previous token stays cached, and the next REST call uses it.
                Log.Error("Cannot refresh authentication for AVD: " + ex.Message);
                _lastException = ex;
            }
        }

        /// <summary>
        /// Same lazy renewal as RefreshWvdAuthentication, but for the Graph resource, with a
        /// one-minute HTTP timeout and a separate cached token.
        /// </summary>
        public static void RefreshGraphAuthentication(bool log = true)
        {
            try
            {
                var _accessTokenExpireTime = (new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).AddSeconds(_accessTokenGraph?.ExpiresOn ?? 0);
                if (_accessTokenExpireTime.AddMinutes(-5) < DateTime.UtcNow)
                {
                    var uri = "https://" + LoginUri + "/" + TenantId + "/oauth2/token";
                    var requestParams = new StringContent(
                        "resource=" + GraphUri + "&client_id=" + AppId + "&client_secret=" + WebUtility.UrlEncode(AppSecret) +
                        "&grant_type=client_credentials", Encoding.UTF8,
                        "application/x-www-form-urlencoded");
                    HttpClient client3 = new HttpClient
                    { Timeout = new TimeSpan(0, 1, 0) };
                    var result = client3.PostAsync(uri, requestParams);
                    _accessTokenGraph = JsonConvert.DeserializeObject<AccessToken>(result.GetAwaiter().GetResult().Content.ReadAsStringAsync().GetAwaiter().GetResult());
                    if (log)
                        Log.Info($"Refreshing authentication token. Now valid to {new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(_accessTokenGraph.ExpiresOn)}");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Cannot refresh authentication for Graph: " + ex.Message);
                _lastException = ex;
            }
        }

        /// <summary>
        /// Searches Graph users, or groups when group is true, whose displayName starts with the
        /// text, returning at most count entries. Any failure is logged and an empty
        /// AadObjectsResponse is returned.
        /// </summary>
        public static AadObjectsResponse GetGraphUsersStartingWith(string startingWith, bool group, int count)
        {
            // Declared outside the try so the catch can log whatever body was read. It stays ""
            // when the failure happened before the read.
            var content = "";
            try
            {
                RefreshGraphAuthentication(false);
                var httpClient = new HttpClient
                { DefaultRequestHeaders = { Authorization = new AuthenticationHeaderValue("Bearer", _accessTokenGraph.Token) } };
                httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                var item = group ? "groups" : "users";
                // Single quotes are doubled to escape them inside the OData string literal, and
                // the result is then URL-encoded for the query string.
                var getResponse = httpClient.GetAsync($"{GraphUri}/v1.0/{item}?$filter=startswith(displayName, '{WebUtility.UrlEncode(startingWith?.Replace("'", "''"))}')&$top={count}").Result;
                content = getResponse.Content.ReadAsStringAsync().Result;
                

                if (!getResponse.IsSuccessStatusCode)
                {
                    Log.Error("Cannot access graph API. Check the permissions for the service principal. Message: " + content);
                    return new AadObjectsResponse();
                }
                else
                    return JsonConvert.DeserializeObject<AadObjectsResponse>(content);
            }
            catch (Exception)
            {
                Log.Error("Cannot access graph API. Check the permissions for the service principal. Message: " + content);
                return new AadObjectsResponse();
            }
        }

        /// <summary>
        /// Clearing all cached tokens and the ARM client makes the next refresh or authentication
        /// call request new credentials.
        /// </summary>
        public static void ResetAuthentication()
        {
            _wvdToken = null;
            _accessTokenV2 = null;
            _accessTokenGraph = null;
            _armClient = null;
        }

        /// <summary>
        /// Requests a new _wvdToken when none is cached, its expiry is unknown, or it expires
        /// within 15 minutes. Errors are only logged, and the method returns true on every path.
        /// </summary>
        public static bool CheckAuthentication()
        {
            if (_wvdToken == null || _wvdToken.expires_on == null || _wvdToken.expires_on < DateTime.UtcNow.AddMinutes(15))
            {
                try
                {
                    string grantType = "client_credentials";

                    var uri = "https://" + LoginUri + "/" + TenantId + "/oauth2/token";
                    var requestParams = new StringContent("resource=https://mrs-prod.ame.gbl/mrs-RDInfra-prod&client_id=" + AppId + "&client_secret=" + WebUtility.UrlEncode(AppSecret) + "&grant_type=" + grantType, Encoding.UTF8, "application/x-www-form-urlencoded");

                    HttpClient client3 = new HttpClient();
                    var result = client3.PostAsync(uri, requestParams);
                    _wvdToken = JsonConvert.DeserializeObject<AuthObj>(result.Result.Content.ReadAsStringAsync().Result);

                    Log.Info($"Refreshing authentication token. Now valid to {_wvdToken.expires_on}");
                }
                catch (Exception ex)
                {
                    Log.Error("Error while authenticating with Azure: " + ex.Message + " and " + ex.InnerException?.Message);
                }
            }

            return true;
        }
        #endregion

        public static void TestMethod()
        {
        }

        #region Azure Templates and ARM Access

        /// <summary>
        /// Copies the deployment tag tuples into a dictionary. Entries with an empty key or a null
        /// value are skipped. For duplicate keys Add throws and the exception is swallowed, so the
        /// first value for a key is kept.
        /// </summary>
        private static Dictionary<string, string> DeploymentTagsToDictionary(DeploymentTagsClass deploymentTagsClass)
        {
            var dict = new Dictionary<string, string>();
            if (deploymentTagsClass?.AsTuple() != null)
            {
                foreach (var tuple in deploymentTagsClass.AsTuple())
                {
                    if (string.IsNullOrEmpty(tuple.Item1) || tuple?.Item2 == null) continue;
                    try
                    {
                        dict.Add(tuple.Item1, tuple.Item2);
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                }
            }

            return dict;
        }

        /// <summary>
        /// Escapes a value for use inside a double-quoted Windows command-line argument.
        /// Backslashes directly before a quote are doubled and the quote is escaped, so a\"b
        /// becomes a\\\"b. Trailing backslashes are doubled, so C:\dir\ becomes C:\dir\\ and does
        /// not escape the closing quote the caller adds.
        /// </summary>
        private static string EscapeCommandArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            var escaped = Regex.Replace(value, "(\\\\*)\"", "$1$1\\\"");
            return Regex.Replace(escaped, "(\\\\+)$", "$1$1");
        }

        /// <summary>
        /// Rewrites the scale set's custom script command to join the domain with the given
        /// credentials and registration token, then records the token's expiry as a tag. Returns
        /// the scale set, or null after logging if anything fails, including no scale set matching
        /// id.
        /// </summary>
        public static async Task<IVirtualMachineScaleSet> UpdateVmScaleSetAsync(string name, string id, string localAdminName, string localAdminPassword, string domainJoinUserName, string domainJoinUserPassword, string domainJoinOu, string domainFqdn, RegistrationInfo wvdRegistrationKey)
        {
            // Starts as Guid.Empty so the catch can call ViewBackGroundProcessesSub even when the
            // job was never added.
            var jobId = Guid.Empty;
            try
            {
                jobId = App.WvdMainForm.ViewBackGroundProcessesAdd(name, "Updating scale set");

                Log.Info("" + name + ": Updating Scale Set");
                // Authenticates against the subscription taken from the ID before the cached scale
                // set list is searched.
                await GetAzureAuthentication(GetSubscriptionFromResourceId(id));

                var scaleSetReady = AzRes.ScaleSets.FirstOrDefault(a => a.Id == id);
                // The command goes in as a protected setting of CustomScriptExtension. The
                // user-supplied values pass through EscapeCommandArgument so embedded quotes or
                // trailing backslashes cannot end their quoted arguments early, and the script
                // output is redirected to a log file on the VM.
                await scaleSetReady.Update().UpdateExtension("CustomScriptExtension")
                    .WithProtectedSetting("commandToExecute", "powershell -ExecutionPolicy Unrestricted -File C:\\SYDELIX-WVD-PostCustomizing\\SYDELIX-WVD-Image-Processing.ps1 -Mode JoinDomain -DomainJoinUserName \"" + EscapeCommandArgument(domainJoinUserName) + "\" -DomainJoinUserPassword \"" + EscapeCommandArgument(domainJoinUserPassword) + "\" -DomainJoinOU \"" + EscapeCommandArgument(domainJoinOu) + "\" -DomainFqdn \"" + EscapeCommandArgument(domainFqdn) + "\" -WvdRegistrationKey \"" + wvdRegistrationKey.Token + "\" >%windir%\\system32\\logfiles\\WVD.PreCustomizing.log").Parent().ApplyAsync();
                // A second, separate update runs after the extension change has been applied. It
                // stores the expiry in round-trip "o" format with a '#' prefix.
                await scaleSetReady.Update().WithTag("WVD.LastTokenValidTo", '#' + wvdRegistrationKey.ExpirationTime.ToString("o")).ApplyAsync();

                Log.Info($"{name}: Scale Set updated. New token is valid to {wvdRegistrationKey.ExpirationTime}");

                // Removes the background job entry on success; the catch does the same on failure.
                App.WvdMainForm.ViewBackGroundProcessesSub(jobId);

                return scaleSetReady;
            }
            catch (Exception ex)
            {
                Log.Error($"{name}: Updating Scale Set failed: " + ex.Message);
                App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                return null;
            }
        }
        #endregion
        #region LogAnalytics Rest-Api

        /// <summary>
        /// Posts to the workspace's sharedkeys action and returns its keys. It returns null when
        /// the response has no primary key (the body is logged) or when any exception occurs.
        /// </summary>
        public static async Task<LogAnalyticsKeys> GetKeysForLogAnalyticsWorkspaceAsync(string id)
        {
            try
            {
                var restClient = await GetAzureRestClient();
                var request = new HttpRequestMessage(HttpMethod.Post,
                    ManagementUri + id + "/sharedkeys?api-version=2015-03-20");
                // The REST client's credentials add authorization to the request before it is sent
                // with a plain HttpClient.
                await restClient.Credentials.ProcessHttpRequestAsync(request, CancellationToken.None);
                var httpClient = new HttpClient();
                var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, CancellationToken.None);
                var content = await response.Content.ReadAsStringAsync();
                var result = JsonConvert.DeserializeObject<LogAnalyticsKeys>(content);
                if (string.IsNullOrEmpty(result.primarySharedKey))
                {
                    Log.Error("Can't get keys for the log analytics workspace: " + content);
                    return null;
                }
                return result;
            }
            catch (Exception ex)
            {
                Log.Error("Can't get keys for the log analytics workspace: " + ex.Message);
                return null;
            }
        }
        #endregion
    }
}
