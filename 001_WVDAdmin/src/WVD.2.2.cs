/*
 * Reads and writes Azure Monitor diagnostic settings through the Azure Resource Manager REST API.
 * Each request is authorized by the credentials of the shared REST client and sent through a new
 * HttpClient. GetLogAnalyticsFromDiagnosticSettings lists a resource's settings, takes the first
 * workspace id and hands it to GetLogAnalyticsWorkspaceAsync to load the workspace.
 * ConfigureDiagnosticSettings writes a setting that sends logs to a workspace. Failures are logged
 * and end in null or a plain return instead of an exception.
 */
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Network.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Authentication;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Microsoft.Rest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace WVDAdmin
{
    public partial class WVD
    {
        /// <summary>
        /// Loads a Log Analytics workspace by its resource id. The body is deserialized whatever
        /// the status code, so an error response can come back as an object whose id is null; the
        /// caller checks for that.
        /// </summary>
        public static async Task<LogAnalytics> GetLogAnalyticsWorkspaceAsync(string id)
        {
            try
            {
                RestClient restClient = await GetAzureRestClient();
                var request = new HttpRequestMessage(HttpMethod.Get, ManagementUri + id + "?api-version=2015-03-20");
                await restClient.Credentials.ProcessHttpRequestAsync(request, CancellationToken.None);
                using (HttpClient httpClient = new HttpClient())
                {
                    return JsonConvert.DeserializeObject<LogAnalytics>(await (await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, CancellationToken.None)).Content.ReadAsStringAsync());
                }
            }
            catch (Exception exc)
            {
                Log.Error("Can't get the log analytics workspace: " + exc.Message);
                // Any failure, including authorization or deserialization, ends here as null.
                return null;
            }
        }
        public static async Task<LogAnalytics> GetLogAnalyticsFromDiagnosticSettings(string resourceId)
        {
            // Adds a job to the main form's background list. Every return below removes it with
            // ViewBackGroundProcessesSub, so a new exit path must do the same or the job stays
            // listed.
            Guid jobId = App.WvdMainForm.ViewBackGroundProcessesAdd("LogAnalytics", "Getting the loganalytics workspace from diagnostic settings");

            try
            {
                RestClient restClient = await GetAzureRestClient();
                var request = new HttpRequestMessage(HttpMethod.Get, ManagementUri + resourceId + "/providers/microsoft.insights/diagnosticSettings?api-version=2021-05-01-preview");
                await restClient.Credentials.ProcessHttpRequestAsync(request, CancellationToken.None);
                using (HttpClient httpClient = new HttpClient())
                {
                    LogAnalyticsDiagnosticTargets logAnalyticsDiagnosticTargets = JsonConvert.DeserializeObject<LogAnalyticsDiagnosticTargets>(await (await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, CancellationToken.None)).Content.ReadAsStringAsync());
                    // Takes the workspaceId of the first setting that has one and ignores any
                    // further settings. A response without a value list makes FirstOrDefault throw
                    // and ends in the catch.
                    string logAnalyticsInstanceId = logAnalyticsDiagnosticTargets.value.FirstOrDefault(n => !string.IsNullOrEmpty(n.properties.workspaceId))?.properties.workspaceId;

                    if (logAnalyticsInstanceId == null) // Found no assigned LogAnalytics Workspace
                    {
                        Log.Error("Diagnostic settings from host pool not configured.");
                        App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                        return null;
                    }

                    LogAnalytics logAnalytics = await WVD.GetLogAnalyticsWorkspaceAsync(logAnalyticsInstanceId);
                
                    // Covers both a null result from an exception in the fetch and an error body
                    // deserialized without an id.
                    if (logAnalytics?.id == null)
                    {
                        Log.Warning("Cound find log analytics workspace with id: " + logAnalyticsInstanceId);
                        App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                        return null;
                    }

                    App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                    return logAnalytics;
                }
            }
            catch (Exception exc)
            {
                Log.Error("Can't get diagnostic settings from host pool: " + exc.Message);
                App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                return null;
            }
        }
        /// <summary>
        /// Creates or replaces the diagnostic setting named ToLogAnalytics on resourceId, sending
        /// its logs to workspaceId. Because the name is fixed, a second call overwrites the setting
        /// rather than adding another.
        /// </summary>
        public static async Task ConfigureDiagnosticSettings(string resourceId, string workspaceId)
        {
            Guid jobId = App.WvdMainForm.ViewBackGroundProcessesAdd("LogAnalytics", "Configuring diagnostic settings");
            try
            {
                string resourceInformation = @"{""category"":null,""categoryGroup"":""allLogs"",""enabled"":true,""retentionPolicy"":{""enabled"":false,""days"":0}}";
                string credentials = @"{""category"":null,""categoryGroup"":""allLogs"",""enabled"":true,""retentionPolicy"":{""enabled"":false,""days"":0}}";
                string bastion = @"{""category"":null,""categoryGroup"":""allLogs"",""enabled"":true,""retentionPolicy"":{""enabled"":false,""days"":0}}";
                string selectedDetails = credentials;
                // The log entry is picked from the resource type in the id, compared in lower
                // case. Each candidate enables the allLogs category group with retention off.
                if (resourceId.ToLower().Contains("providers/Microsoft.DesktopVirtualization/hostpools/".ToLower()))
                {
                    selectedDetails = resourceInformation;
                }
                else if (resourceId.ToLower().Contains("providers/Microsoft.DesktopVirtualization/workspaces/".ToLower()))
                {
                    selectedDetails = bastion;
                }
                string upload = @"{""id"":""" + resourceId + @"/diagnosticSettings/ToLogAnalytics"",""name"":""ToLogAnalytics"",""properties"":{""logs"":[" + selectedDetails + @"],""metrics"":[],""workspaceId"":""" + workspaceId + @""",""logAnalyticsDestinationType"":null}}";

                RestClient restClient = await GetAzureRestClient();
                var request = new HttpRequestMessage(HttpMethod.Put, ManagementUri + resourceId + "/providers/microsoft.insights/diagnosticSettings/ToLogAnalytics?api-version=2021-05-01-preview");
                await restClient.Credentials.ProcessHttpRequestAsync(request, CancellationToken.None);

                using (HttpClient httpClient = new HttpClient())
                {
                    request.Content = new StringContent(upload, System.Text.Encoding.UTF8, "application/json");
                    // The response body is logged whatever the status code; only an exception is
                    // reported as an error.
                    string res = await (await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, CancellationToken.None)).Content.ReadAsStringAsync();
                    Log.Info("Diagnostic settings configured:  " + res);
                }
            }
            catch (Exception exc)
            {
                Log.Error("Can't configure the diagnostic settings: " + exc.Message);
            }
            // Reached after success and after a caught error, so the job is removed either way.
            App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
        }

    }
}
