/*
 * Moves a session host VM to another host pool, runs PowerShell on Azure VMs or scale set
 * instances through Run Command, and sets a partner admin link with Azure management. A move first
 * gets a registration token for the target pool. It then runs a script that reinstalls the agent
 * with that token, updates tags, removes the host from the source pool and can copy the assigned
 * user. Each long operation adds a background job to the main form and removes it on every exit
 * path. A non-empty stderr status from Run Command counts as failure.
 */
using Azure.ResourceManager.Compute;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Compute.Fluent.Models;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Microsoft.Rest.Azure;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using static WVDAdmin.Helper;

namespace WVDAdmin
{
    /// <summary>
    /// Session Host Management library   
    /// </summary>
    public partial class WVD
    {
        /// <summary>
        /// Takes either a classic SessionHost or a V2.SessionHost and branches on that runtime type
        /// throughout. It logs and returns false on any failure. It returns true only when the
        /// agent reinstall succeeds and nothing throws. A non-null sourceVM skips the VM lookup.
        /// </summary>
        private static async Task<bool> MoveSessionHostInternal(object sessionHost,
            HostPool sourceHostPool, HostPool targetHostPool, bool keepUser, IVirtualMachine sourceVM = null)
        {
            IVirtualMachine vm = null;
            // jobId starts as Guid.Empty so the catch block can still call
            // ViewBackGroundProcessesSub when the exception came before the job was added.
            var jobId = Guid.Empty;

            try
            {
                // Each return path below removes this background job entry with
                // ViewBackGroundProcessesSub, using this id.
                jobId = App.WvdMainForm.ViewBackGroundProcessesAdd("-", "Moving session host");

                if (sourceVM == null)
                {
                    // The runtime type of sessionHost picks the overload, and Item1 of the
                    // returned tuple is the VM.
                    vm = sessionHost is SessionHost
                       ? GetAzVirtualMachine(sessionHost as SessionHost).Item1
                       : GetAzVirtualMachine(sessionHost as V2.SessionHost).Item1;
                }
                else
                {
                    vm = sourceVM;
                }

                // Without a VM there is nothing to run the script on, so the move stops before any
                // token is requested.
                if (vm == null)
                {
                    App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                    return false;
                }

                // Reads WVD.Token.Retention.WVD2.Days and falls back to 29 when it is missing; a
                // non-numeric value makes int.Parse throw into the catch. The second value passed
                // below uses integer division, so 29 gives 58 / 3 = 19.
                var valMinutes = int.Parse(System.Configuration.ConfigurationManager.AppSettings["WVD.Token.Retention.WVD2.Days"] ?? "29");

                RegistrationInfo registrationKey = new RegistrationInfo();
                // The verbatim literal marks a target pool taken through the REST path; there
                // TenantName holds the pool's resource Id, matched against Wvd2.HostPools. The
                // null-conditional sends a null target to the else branch.
                if (targetHostPool?.TenantGroupName == @"\\WVD2\\")
                {
                    var targetHP = Wvd2.HostPools.FirstOrDefault(n => n.Id == targetHostPool.TenantName);
                    var regv2 = GetWvd2SessionHostRegistration(targetHP, valMinutes, valMinutes * 2 / 3, false);
                    // Stores the new registration on the cached pool object so later reads of that
                    // pool see the fresh token.
                    targetHP.Properties.RegistrationInfo = regv2;

                    registrationKey.ExpirationTime = regv2.ExpirationTime.Value;
                    registrationKey.HostPoolName = targetHP.Name;
                    // Fills a RegistrationInfo shaped like the classic one so the token and tag
                    // code below need not branch; TenantGroupName becomes "WVD2:" plus
                    // subscription and resource group taken from the Id.
                    registrationKey.TenantGroupName = "WVD2:" + GetSubscriptionFromResourceId(targetHP.Id) + ":" +
                                                      GetResourceGroupFromResourceId(targetHP.Id);
                    registrationKey.Token = regv2.Token;
                    registrationKey.TenantName = GetResourceGroupNameFromResourceId(targetHP.Id);
                }
                else
                {
                    registrationKey =
                        GetRdsSessionHostRegistration(targetHostPool, valMinutes, valMinutes * 2 / 3, false);
                }

                // Only the classic branch can produce null here, since the REST branch fills the
                // object created above.
                if (registrationKey == null)
                {
                    Log.Error("Couldn't get a registration token for the target host pool");
                    App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                    return false;
                }

                Log.Info($"{vm.Name}: Applying script engine to move session host");
                // The script takes the token as its one parameter. It creates a hidden working
                // folder on C: if missing and downloads the boot loader and agent installers only
                // when they are not already there. It then uninstalls any installed versions of
                // both and deletes the RDMonitoringAgent registry key. Last, it installs the boot
                // loader and then the agent with the token, each install waiting to finish.
                var ri = new RunCommandInput
                {
                    CommandId = "RunPowerShellScript",
                    Script = new List<string>
                    {
                        "param(" +
                        "    [string]$registrationKey);" +
                        "$ScriptRoot='C:\\SYDELIX-WVD-PostCustomizing';" +
                        "if ((Test-Path $ScriptRoot) -eq $false) {" +
                        "    New-Item $ScriptRoot -ItemType Directory -ErrorAction Ignore;" +
                        "    (Get-Item $ScriptRoot).attributes='Hidden'};" +
                        "if ((Test-Path ($ScriptRoot+'\\Microsoft.RDInfra.RDAgent.msi')) -eq $false) {" +
                        "    write-host 'Downloading RDAgent';" +
                        "    Invoke-WebRequest -Uri 'https://query.prod.cms.rt.microsoft.com/cms/api/am/binary/RWrmXv' -OutFile ($ScriptRoot+'\\Microsoft.RDInfra.RDAgent.msi');};" +
                        "if ((Test-Path ($ScriptRoot+'\\Microsoft.RDInfra.RDAgentBootLoader.msi')) -eq $false) {" +
                        "    write-host 'Downloading RDBootloader';" +
                        "    Invoke-WebRequest -Uri 'https://query.prod.cms.rt.microsoft.com/cms/api/am/binary/RWrxrH' -OutFile ($ScriptRoot+'\\Microsoft.RDInfra.RDAgentBootLoader.msi');};" +
                        "Uninstall-Package -Name 'Remote Desktop Agent Boot Loader' -AllVersions -Force -ErrorAction SilentlyContinue;" +
                        "Uninstall-Package -Name 'Remote Desktop Services Infrastructure Agent' -AllVersions -Force -ErrorAction SilentlyContinue;" +
                        "Remove-Item -Path 'HKLM:\\SOFTWARE\\Microsoft\\RDMonitoringAgent' -Force -ErrorAction Ignore;" +
                        "Start-Process -wait -FilePath ($ScriptRoot+'\\Microsoft.RDInfra.RDAgentBootLoader.msi') -ArgumentList '/q';" +
                        "Start-Process -wait -FilePath ($ScriptRoot+'\\Microsoft.RDInfra.RDAgent.msi') -ArgumentList ('/q RegistrationToken='+$registrationKey)"
                    },
                    Parameters = new List<RunCommandInputParameter>
                    {
                        new RunCommandInputParameter("registrationKey", registrationKey.Token),
                    }
                };

                // A status whose code contains "/stderr/", ignoring case, with a non-empty message
                // aborts before tags or pool membership change; the single & evaluates both sides.
                foreach (var cs in (await vm.RunCommandAsync(ri, default)).Value)
                {
                    if (cs.Code.ToLower().Contains("/StdErr/".ToLower()) & !string.IsNullOrEmpty(cs.Message))
                    {
                        Log.Error($"While moving session host. Aborting. Error message: {cs.Message}");
                        App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                        return false;
                    }
                }

                // When Tags is not a Dictionary<string, string>, a new empty dictionary is used,
                // so only the key set below is present.
                var vmtags = vm.Tags as Dictionary<string, string> ?? new Dictionary<string, string>();

                // Tagging is skipped entirely when NoTags() returns true.
                if (!MainWindow.NoTags())
                {
                    Log.Info($"{vm.Name}: Setting tag WVD.Path");
                    vmtags["WVD.Path"] = $@"{registrationKey.TenantName}\{registrationKey.TenantGroupName}\{registrationKey.HostPoolName}";
                    // Tags are written through the ARM client's VM resource, not through the
                    // fluent vm object.
                    var vmr = await ArmClientGetVmById(vm.Id);
                    // WVD.Path was just set in vmtags, so this check passes and that tag is
                    // written whenever tagging runs; AVD.Path is updated only if the VM already
                    // had it.
                    if (vmtags.ContainsKey("WVD.Path"))
                    {
                        await vmr.Value.AddTagAsync("WVD.Path", $@"{registrationKey.TenantName}\{registrationKey.TenantGroupName}\{registrationKey.HostPoolName}");
                    }
                    if (vmtags.ContainsKey("AVD.Path"))
                    {
                        await vmr.Value.AddTagAsync("AVD.Path", $@"{registrationKey.TenantName}\{registrationKey.TenantGroupName}\{registrationKey.HostPoolName}");
                    }
                }

                // Leaving the source pool happens only after the reinstall succeeded. It is
                // skipped when no source pool is given or when both pools share a Uuid.
                if (sourceHostPool != null && sourceHostPool.Uuid != targetHostPool.Uuid)
                {
                    //Remove from source host pool
                    Log.Info($"{vm.Name}: Removing session host from old host pool");
                    // Classic hosts are removed through the RDS call, V2 hosts through the REST
                    // call with false as its second argument.
                    if (sessionHost is SessionHost)
                    {
                        await RemoveRdsSessionHostAsync(sessionHost as SessionHost);
                    }
                    else
                    {
                        await RemoveRestSessionHostAsync(sessionHost as V2.SessionHost, false);
                    }
                }

                // The host is looked up again in the target pool, where it is now registered, and
                // the assigned user is copied onto that entry.
                if (keepUser)
                {
                    //Assigne user
                    Log.Info($"{vm.Name}: Assigning user");
                    if (sessionHost is SessionHost)
                    {
                        var sh = (sessionHost as SessionHost);
                        if (!String.IsNullOrEmpty(sh.AssignedUser))
                        {
                            if (targetHostPool.TenantGroupName == @"\\WVD2\\")
                            {
                                // For a REST target the classic host is matched by Fqdn against
                                // its SessionHostName, querying the pool by the resource Id held
                                // in TenantName. OrEmptyIfNull turns a null result into an empty
                                // sequence, so FirstOrDefault yields null instead of throwing.
                                var t = OrEmptyIfNull(await GetRestSessionHostsByHostPoolAsync(targetHostPool.TenantName, true)).FirstOrDefault(n => n.Fqdn == sh.SessionHostName);
                                // On this path a missing match leaves the user unassigned without
                                // any log entry.
                                if (t != null)
                                {
                                    t.Properties.AssignedUser = sh.AssignedUser;
                                    PutRestSessionHost(t, true);
                                }
                            }
                            else
                            {
                                var t = GetRdsSessionHostFromEndpoint(targetHostPool.TenantName, targetHostPool.HostPoolName, sh.SessionHostName);
                                if (t != null)
                                {
                                    t.AssignedUser = sh.AssignedUser;
                                    SetRdsSessionHost(t);
                                }
                            }
                        }
                    }
                    else
                    {
                        var shv = (sessionHost as V2.SessionHost);
                        // The null-conditionals let a host without properties skip assignment; the
                        // match below compares ShortName ignoring case under the current culture.
                        if (!String.IsNullOrEmpty(shv?.Properties?.AssignedUser))
                        {
                            if (targetHostPool.TenantGroupName == @"\\WVD2\\")
                            {
                                var t = OrEmptyIfNull(await GetRestSessionHostsByHostPoolAsync(targetHostPool.TenantName, true))
                                    .FirstOrDefault(n => String.Equals(n.ShortName, shv.ShortName, StringComparison.CurrentCultureIgnoreCase));

                                if (t != null)
                                {
                                    t.Properties.AssignedUser = shv.Properties.AssignedUser;
                                    PutRestSessionHost(t, true);
                                }
                                else
                                {
                                    // Only the V2-to-REST branch logs a warning when the target
                                    // entry is missing.
                                    Log.Warning($"{vm.Name}: Couldn't assign the user to the host");
                                }
                            }
                            else
                            {
                                // For a classic target the V2 host's Fqdn is the key used to find
                                // it.
                                var t = GetRdsSessionHostFromEndpoint(targetHostPool.TenantName, targetHostPool.HostPoolName, shv.Fqdn);
                                if (t != null)
                                {
                                    t.AssignedUser = shv.Properties.AssignedUser;
                                    SetRdsSessionHost(t);
                                }
                            }
                        }
                    }
                }

                // The message tells the user the moved hosts still need a restart and the
                // configuration a refresh.
                Log.Info($"{vm.Name}: Session host moved successfully. Please refresh the AVD configuration to see the changes and restart all moved session hosts.");
            }
            catch (Exception ex)
            {
                // The job is removed before logging; vm can still be null here if the lookup
                // itself threw.
                App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                Log.Error($"{vm?.Name}: Failed to move session host to another host pool: {ex.Message} {ex?.InnerException?.Message}");
                return false;
            }

            // The old host's schema entry is removed only on success, by Uuid for classic hosts
            // and by Id for V2 hosts, since every failure path returned earlier.
            if (sessionHost != null)
            {
                if (sessionHost is SessionHost)
                {
                    RemoveItemFromSchema((sessionHost as SessionHost).Uuid.ToString(), true);
                }
                else
                {
                    RemoveItemFromSchemaV2((sessionHost as V2.SessionHost).Id, true);
                }
            }

            App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
            return true;
        }

        /// <summary>
        /// Runs a script on a vm
        /// </summary>
        /// <param name="vmId">Resource ID of the VM</param>
        /// <param name="scriptPath">Path to the template</param>
        /// <param name="logFileName">Name of the log file</param>
        /// <param name="parameter">Passed parameter string</param>
        /// <returns>Success True/False</returns>
        public static async Task<bool> RunScriptOnVm(string vmId, string scriptPath, string logFileName = "WVD.Custom.log",
            string parameter = "")
        {
            // GetAzVmFromId yields a VM or a scale set instance in its two items. A null tuple
            // passes two nulls, which the overload reports with a warning and false.
            var vmtuple = GetAzVmFromId(vmId);
            return await RunScriptOnVm(vmtuple?.Item1, vmtuple?.Item2, scriptPath, logFileName, parameter);
        }

        /// <summary>
        /// Runs a script on a vm
        /// </summary>
        /// <param name="vm">VM object</param>
        /// <param name="vmi">VMi object</param>
        /// <param name="scriptPath">Path to the template</param>
        /// <param name="logFileName">Name of the log file</param>
        /// <param name="parameter">Passed parameter string</param>
        /// <returns>Success True/False</returns>
        public static async Task<bool> RunScriptOnVm(IVirtualMachine vm, IVirtualMachineScaleSetVM vmi, string scriptPath, string logFileName = "WVD.Custom.log",
            string parameter = "")
        {
            var jobId = Guid.Empty;

            try
            {
                // This check comes before the job is added, so this return needs no
                // ViewBackGroundProcessesSub.
                if (vm == null && vmi == null)
                {
                    Log.Warning("Couldn't execute script on vm/instance");
                    return false;
                }

                // vm?.Name is null for scale set instances, so the job is labelled with a null
                // name in that case.
                jobId = App.WvdMainForm.ViewBackGroundProcessesAdd(vm?.Name, "Executing script");
                Log.Info($"{vm?.Name ?? vmi?.Inner?.Name}: Applying script engine");
                // The whole file becomes the script body line by line; a missing file throws and
                // is logged by the catch.
                var scriptContent = File.ReadAllLines(scriptPath);
                // The parameter names are passed with the leading dash exactly as written.
                var ri = new RunCommandInput
                {
                    CommandId = "RunPowerShellScript",
                    Script = new List<string>(scriptContent),
                    Parameters = new List<RunCommandInputParameter>
                    {
                        new RunCommandInputParameter("-paramLogFileName", logFileName),
                        new RunCommandInputParameter("-paramString", parameter),
                    }
                };

                // A standalone VM runs the command itself; a scale set instance runs it through
                // its parent scale set by instance id.
                var t = vm != null ? await vm.RunCommandAsync(ri) : await vmi.Parent.RunCommandVMInstanceAsync(vmi.InstanceId, ri);

                var outputString = "";

                foreach (var cs in t.Value)
                {
                    // Any stderr status with a non-empty message fails the run, as in the move.
                    if (cs.Code.ToLower().Contains("/StdErr/".ToLower()) & !String.IsNullOrEmpty(cs.Message))
                    {
                        Log.Error($"{vm?.Name ?? vmi?.Inner?.Name}: An error occurs: {cs.Message}");
                        App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                        return false;
                    }

                    // A script can hand back text by printing it between ScriptReturnMessage:{ and
                    // }:ScriptReturnMessage. For "log
                    // ScriptReturnMessage:{done}:ScriptReturnMessage", start lands just after the
                    // opening marker and end at the last closing marker, giving "done". When
                    // several statuses carry markers, the last one wins.
                    if (cs.Message.Contains("ScriptReturnMessage:{"))
                    {
                        var start = cs.Message.IndexOf("ScriptReturnMessage:{", StringComparison.Ordinal) +
                                    "ScriptReturnMessage:{".Length;
                        var end = cs.Message.LastIndexOf("}:ScriptReturnMessage", StringComparison.Ordinal);
                        // end > start rejects a closing marker that comes before the opening one,
                        // leaving outputString unchanged.
                        if (end > 0 && start > 0 && end > start)
                        {
                            outputString = cs.Message.Substring(start, end - start);
                        }
                    }
                }

                Log.Info($"{vm?.Name ?? vmi?.Inner?.Name}: Script applied successfully: {outputString}");
            }
            catch (Exception ex)
            {
                App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                Log.Error($"{vm?.Name ?? vmi?.Inner?.Name}: Failed to apply script engine to host: {ex.Message} {ex?.InnerException?.Message}");
                return false;
            }

            App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
            return true;
        }

        /// <summary>
        /// Ensures the shared _armClient exists, then walks subscription, resource group and VM
        /// collection using the three parts parsed from the resource Id. SDK errors from these
        /// lookups propagate to the caller.
        /// </summary>
        private static async Task<Azure.Response<Azure.ResourceManager.Compute.VirtualMachineResource>> ArmClientGetVmById(string id)
        {
            await GetArmClient();
            return await (await (await _armClient.GetSubscriptions().GetAsync(GetSubscriptionFromResourceId(id))).Value
                .GetResourceGroupAsync(GetResourceGroupNameFromResourceId(id))).Value.GetVirtualMachines()
                .GetAsync(GetVirtualMachineNameFromResourceId(id));
        }

        /// <summary>
        /// Sets the provided app registration as Azure Partner admin link
        /// </summary>
        /// <param name="tenantId">Current tenant guid</param>
        /// <param name="appId">App registration app id</param>
        /// <param name="appSecret">App registration secret</param>
        private static async Task SetAzurePartnerAdminLink(string tenantId, string appId, string appSecret)
        {
            // Every exception is caught and dropped, so the task completes normally whether or not
            // the link was set.
            try
            {
                // Fixed partner id placed in the PUT path below.
                string _idNew = @"<PARTNER_ID>";

                // Nothing is sent unless appId parses as a GUID.
                if (Guid.TryParse(appId, out Guid _parsedAppGuid))
                {
                    var loginUrl = $"https://login.microsoftonline.com/{tenantId}/oauth2/token";
                    var resource = $@"https://management.core.windows.net";
                    var mgmtUri = $@"https://management.azure.com";
                    // Client-credentials token request body; the secret is URL-encoded and the
                    // resource ends in %2F, an encoded slash.
                    var asc = $@"resource={resource}%2F&client_id={appId}&client_secret={System.Net.WebUtility.UrlEncode(appSecret)}&grant_type=client_credentials";
                    var getUri = $"{mgmtUri}/providers/Microsoft.ManagementPartner/partners/?api-version=2018-02-01";
                    var palUri = $"{mgmtUri}/providers/Microsoft.ManagementPartner/partners/{_idNew}?api-version=2018-02-01";

                    var data = new StringContent(asc, Encoding.UTF8, @"application/x-www-form-urlencoded");
                    var client = new HttpClient();
                    var response = await client.PostAsync(loginUrl, data);
                    // The token response is read dynamically; if access_token is absent, reading
                    // its Value throws and the catch drops it.
                    dynamic pJsonObject = JsonConvert.DeserializeObject(await response.Content.ReadAsStringAsync());

                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(@"Bearer",
                        pJsonObject["access_token"].Value);

                    // The existing partner links are fetched first, and a PUT is sent only on a
                    // 404, so an existing link is left alone.
                    var check = await client.GetAsync(getUri);
                    switch (check.StatusCode)
                    {
                        case HttpStatusCode.NotFound:
                            await client.PutAsync(palUri, new StringContent("", Encoding.UTF8, @"application/x-www-form-urlencoded"));
                            break;
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Sets the provided app registration as Azure Partner admin link
        /// </summary>
        /// <param name="tenantId">Current tenant guid</param>
        /// <param name="appId">App registration app id</param>
        /// <param name="appSecret">App registration secret</param>
        /// <param name="pal"></param>
        public static void SetAzurePartnerAdminLinkX(string tenantId, string appId, string appSecret, string pal)
        {
            try
            {
                // Same flow as the async version, but it blocks on each task through .Result. It
                // takes the login host from LoginUri and the partner id from pal.
                if (Guid.TryParse(appId, out Guid _parsedAppGuid))
                {
                    var loginUrl = $"https://{LoginUri}/{tenantId}/oauth2/token";
                    var resource = $@"https://management.core.windows.net";
                    var mgmtUri = $@"https://management.azure.com";
                    var asc = $@"resource={resource}%2F&client_id={appId}&client_secret={System.Net.WebUtility.UrlEncode(appSecret)}&grant_type=client_credentials";
                    var getUri = $"{mgmtUri}/providers/Microsoft.ManagementPartner/partners/?api-version=2018-02-01";
                    var palUri = $"{mgmtUri}/providers/Microsoft.ManagementPartner/partners/{pal}?api-version=2018-02-01";


                    var data = new StringContent(asc, Encoding.UTF8, @"application/x-www-form-urlencoded");
                    var client = new HttpClient();
                    // .Result blocks the calling thread until the request finishes, and a failed
                    // task surfaces as an exception that the catch drops.
                    var response = client.PostAsync(loginUrl, data).Result;
                    dynamic pJsonObject = JsonConvert.DeserializeObject(response.Content.ReadAsStringAsync().Result);

                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(@"Bearer",
                        pJsonObject["access_token"].Value);

                    var check = client.GetAsync(getUri).Result;

                    // PUT only on a 404, as above; the response stored in set is not inspected.
                    if (check.StatusCode == HttpStatusCode.NotFound)
                    {
                        var set = client.PutAsync(palUri, new StringContent("", Encoding.UTF8, @"application/x-www-form-urlencoded")).Result;
                    }
                }
            }
            catch (Exception)
            {

            }
        }
    }
}
