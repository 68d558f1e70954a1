/*
 * Keeps eight deployment tag key/value pairs in the current user's registry and exposes them as a
 * list of tuples. It also defines plain data holders for VM summaries and generic resources, and a
 * JSON converter between DateTime and Unix epoch seconds. The Resource Graph helper posts a query
 * to the management endpoint and follows skip tokens page by page. It rebuilds each tabular row
 * into a JSON object keyed by column name, then deserializes the assembled array into the caller's
 * type. The shared RegKeyPath, Log, ManagementUri and the main form's background-process list are
 * used across these parts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Xml;
using Azure;
using Azure.Core;
using Azure.Identity;
using Azure.ResourceManager;
using Azure.ResourceManager.Compute;
using Azure.ResourceManager.Compute.Models;
using Azure.ResourceManager.Models;
using Azure.ResourceManager.Resources;
using Azure.ResourceManager.Resources.Models;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Microsoft.Azure.Management.Compute.Fluent;
using Microsoft.Azure.Management.Compute.Fluent.Models;
using Microsoft.Azure.Management.Fluent;
using Microsoft.Azure.Management.Graph.RBAC.Fluent;
using Microsoft.Azure.Management.Network.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Authentication;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Microsoft.Azure.Management.Storage.Fluent;
using Microsoft.Azure.Management.Storage.Fluent.Models;
using Microsoft.Rest;
using Microsoft.Rest.Azure;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Formatting = System.Xml.Formatting;

namespace WVDAdmin
{
    public partial class WVD
    {
        public partial class DeploymentTagsClass
        {
            /// <summary>
            /// Returns the pairs in slot order 0 to 7, with empty slots kept, so the list always
            /// has eight entries.
            /// </summary>
            public List<Tuple<string, string>> AsTuple()
            {
                return new List<Tuple<string, string>> { new Tuple<string, string>(Key0, Value0), new Tuple<string, string>(Key1, Value1), new Tuple<string, string>(Key2, Value2), new Tuple<string, string>(Key3, Value3), new Tuple<string, string>(Key4, Value4), new Tuple<string, string>(Key5, Value5), new Tuple<string, string>(Key6, Value6), new Tuple<string, string>(Key7, Value7) };
            }

            /// <summary>
            /// Reads all sixteen values under RegKeyPath plus "\Rollout\Default", and a missing
            /// value comes back as an empty string. DeploymentTags is refreshed only if every read
            /// succeeds. On any exception a warning is logged and the fields read before the
            /// failure keep their new values.
            /// </summary>
            public void ReadFromRegistry()
            {
                var coreRegKey = RegKeyPath + "\\Rollout\\Default";
                // The key is opened read-only here; CreateSubKey is the fallback when it doesn't
                // exist yet, so the reads below always have a key to query.
                var regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(coreRegKey) ?? Microsoft.Win32.Registry.CurrentUser.CreateSubKey(coreRegKey);

                try
                {
                    // The string cast throws if a value was stored as a non-string registry type,
                    // which jumps to the warning and leaves the later slots unchanged.
                    Key0 = (string)regKey.GetValue("Tag.0.Key", "");
                    Key1 = (string)regKey.GetValue("Tag.1.Key", "");
                    Key2 = (string)regKey.GetValue("Tag.2.Key", "");
                    Key3 = (string)regKey.GetValue("Tag.3.Key", "");
                    Key4 = (string)regKey.GetValue("Tag.4.Key", "");
                    Key5 = (string)regKey.GetValue("Tag.5.Key", "");
                    Key6 = (string)regKey.GetValue("Tag.6.Key", "");
                    Key7 = (string)regKey.GetValue("Tag.7.Key", "");
                    Value0 = (string)regKey.GetValue("Tag.0.Value", "");
                    Value1 = (string)regKey.GetValue("Tag.1.Value", "");
                    Value2 = (string)regKey.GetValue("Tag.2.Value", "");
                    Value3 = (string)regKey.GetValue("Tag.3.Value", "");
                    Value4 = (string)regKey.GetValue("Tag.4.Value", "");
                    Value5 = (string)regKey.GetValue("Tag.5.Value", "");
                    Value6 = (string)regKey.GetValue("Tag.6.Value", "");
                    Value7 = (string)regKey.GetValue("Tag.7.Value", "");
                    DeploymentTags = AsTuple();
                }
                catch (Exception e)
                {
                    Log.Warning("Can't read configuration from registry: " + e.Message);
                }
            }

            /// <summary>
            /// Opens the same key with write access, because SetValue on a key opened read-only
            /// throws.
            /// </summary>
            public void WriteToRegistry()
            {
                var coreRegKey = RegKeyPath + "\\Rollout\\Default";
                var regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(coreRegKey, true) ?? Microsoft.Win32.Registry.CurrentUser.CreateSubKey(coreRegKey);

                try
                {
                    // RegistryKey.SetValue rejects a null value, so null fields are stored as
                    // empty strings; ReadFromRegistry then reads them back as "".
                    regKey.SetValue("Tag.0.Key", Key0 ?? "");
                    regKey.SetValue("Tag.1.Key", Key1 ?? "");
                    regKey.SetValue("Tag.2.Key", Key2 ?? "");
                    regKey.SetValue("Tag.3.Key", Key3 ?? "");
                    regKey.SetValue("Tag.4.Key", Key4 ?? "");
                    regKey.SetValue("Tag.5.Key", Key5 ?? "");
                    regKey.SetValue("Tag.6.Key", Key6 ?? "");
                    regKey.SetValue("Tag.7.Key", Key7 ?? "");
                    regKey.SetValue("Tag.0.Value", Value0 ?? "");
                    regKey.SetValue("Tag.1.Value", Value1 ?? "");
                    regKey.SetValue("Tag.2.Value", Value2 ?? "");
                    regKey.SetValue("Tag.3.Value", Value3 ?? "");
                    regKey.SetValue("Tag.4.Value", Value4 ?? "");
                    regKey.SetValue("Tag.5.Value", Value5 ?? "");
                    regKey.SetValue("Tag.6.Value", Value6 ?? "");
                    regKey.SetValue("Tag.7.Value", Value7 ?? "");
                    // Rebuilt only after all sixteen writes succeed, so the in-memory list matches
                    // what was stored.
                    DeploymentTags = AsTuple();
                }
                catch (Exception e)
                {
                    Log.Warning("Can't write configuration to registry: " + e.Message);
                }
            }
        }

        /// <summary>
        /// A flat VM summary; string properties default to null, IsChecked to false and
        /// IsSessionHostTagged to 0.
        /// </summary>
        public class VmShortInfo
        {
            public string Name { get; set; }
            public string Id { get; set; }
            public string SubscriptionId { get; set; }
            public string ResourceGroup { get; set; }
            public string Location { get; set; }
            public string ProvisioningState { get; set; }
            public string VmSize { get; set; }
            public string PowerState { get; set; }
            public string HibernationState { get; set; }
            public string VmId { get; set; }
            public string Ip { get; set; }
            public bool IsChecked { get; set; } = false;
            public int IsSessionHostTagged { get; set; } = 0;
        }

        /// <summary>
        /// Defaults to empty strings so unset properties read as "" rather than null.
        /// </summary>
        public class GeneralResourceClassSimple
        {
            public string Id { get; set; } = "";
            public string Name { get; set; } = "";
            public string Type { get; set; } = "";
            public string Description { get; set; } = "";
        }

        /// <summary>
        /// Maps DateTime to and from a count of seconds since 1970-01-01 00:00 UTC.
        /// </summary>
        public class SecondEpochConverter : DateTimeConverterBase
        {
            private static readonly DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                // DateTime subtraction ignores Kind, so the value is measured as if it were UTC.
                // For example, 1970-01-01 00:01:30 writes the raw number 90.
                writer.WriteRawValue(((DateTime)value - _epoch).TotalSeconds.ToString(CultureInfo.InvariantCulture) ?? "");
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                // A JSON null yields null rather than a DateTime, so only a nullable target can
                // take it.
                if (reader.Value == null)
                {
                    return null;
                }

                // The value is read as a number of seconds, whole or fractional. For example, 86400
                // reads as 1970-01-02 00:00 UTC.
                return _epoch.AddSeconds(Convert.ToDouble(reader.Value, CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Models the Resource Graph reply, where results come back as a table rather than as
        /// objects.
        /// </summary>
        public class ResourceGraph
        {
            public class Column
            {
                [JsonProperty("name")]
                public string Name { get; set; }

                [JsonProperty("type")]
                public string Type { get; set; }
            }

            /// <summary>
            /// Rows hold string cells in the same order as Columns, so cell j belongs to column j.
            /// </summary>
            public class Data
            {
                [JsonProperty("columns")]
                public List<Column> Columns { get; set; }

                [JsonProperty("rows")]
                public List<List<string>> Rows { get; set; }
            }

            public class ResourceGraphResponse
            {
                /// <summary>
                /// Set while more pages remain; QueryResourceGraph loops until it is null or empty.
                /// </summary>
                [JsonProperty("$skipToken")]
                public string SkipToken { get; set; }

                [JsonProperty("totalRecords")]
                public int TotalRecords { get; set; }

                [JsonProperty("count")]
                public int Count { get; set; }

                [JsonProperty("data")]
                public Data Data { get; set; }

                [JsonProperty("facets")]
                public List<object> Facets { get; set; }

                [JsonProperty("resultTruncated")]
                public string ResultTruncated { get; set; }
            }
            /// <summary>
            /// Sends the query page by page and concatenates every page's rows into one JSON array
            /// before converting to List&lt;T&gt;.
            /// </summary>
            public static async Task<List<T>> QueryResourceGraph<T>(string query)
            {
                List<T> resultClass;

                // Registers a visible background job; it is removed on both the success and the
                // failure path.
                var jobId = App.WvdMainForm.ViewBackGroundProcessesAdd("Resource Graph", "Querying");

                try
                {
                    // The REST client is used only for its credentials, which sign each raw HTTP
                    // request below.
                    var client = await GetAzureRestClient();

                    var skip = "";
                    var resultJson = "";

                    do
                    {
                        Log.Info("Querying resource graph API - Query");
                        var request = new HttpRequestMessage(HttpMethod.Post, ManagementUri + "/providers/Microsoft.ResourceGraph/resources?api-version=2020-04-01-preview");
                        // The options object is added only when continuing from a previous page's
                        // token.
                        var skipToken = string.IsNullOrEmpty(skip) ? "" : ",\"options\": {\"$skipToken\":\"" + skip + "\"}";
                        // The body is built by hand, so double quotes in the query are escaped.
                        // For example, where name == "vm1" is sent as where name == \"vm1\".
                        var requestContent = "{\"query\":\"" + query.Replace("\"", "\\\"") + "\"" + skipToken + "}";
                        request.Content = new StringContent(requestContent, Encoding.UTF8, "application/json");
                        // Adds the authorization header to the request before it is sent.
                        await client.Credentials.ProcessHttpRequestAsync(request, CancellationToken.None);

                        var httpClient = new HttpClient();
                        var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, CancellationToken.None);
                        var stringResponse = await response.Content.ReadAsStringAsync();

                        var reader = JsonConvert.DeserializeObject<ResourceGraphResponse>(stringResponse);

                        // A page with a count of zero adds nothing but can still carry a token for
                        // the next page.
                        if (reader.Count > 0)
                        {
                            foreach (var row in reader.Data.Rows)
                            {
                                resultJson += "{";

                                // Each cell is a string, and JsonConvert.ToString quotes and
                                // escapes it, so every property reaches T as a JSON string. For
                                // example, columns name and location with row ["vm1","westeurope"]
                                // build {"name":"vm1","location":"westeurope",}.
                                for (var j = 0; j < row.Count; j++)
                                {
                                    resultJson = resultJson + "\"" + reader.Data.Columns[j].Name + "\":" + JsonConvert.ToString(row[j]) + ",";
                                }

                                resultJson += "},";
                            }

                            resultJson.TrimEnd(new char[] { ',' });
                        }

                        skip = reader.SkipToken;
                    } while (!string.IsNullOrEmpty(skip));

                    // With no rows at all this is "[]", which deserializes to an empty list.
                    resultJson = "[" + resultJson + "]";

                    App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                    Log.Info("Querying resource graph API - Done");
                    // Properties of T are matched to column names by Json.NET's usual
                    // case-insensitive name matching.
                    resultClass = JsonConvert.DeserializeObject<List<T>>(resultJson);
                }
                catch (Exception e)
                {
                    // Any failure in the request, the parsing or the conversion returns an empty
                    // list, just as a query with no rows does.
                    Log.Error("Querying resource graph API - Failure: " + e.Message);
                    App.WvdMainForm.ViewBackGroundProcessesSub(jobId);
                    resultClass = new List<T>();
                }

                return resultClass;
            }
        }
    }
}
