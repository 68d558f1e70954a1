/*
 * Talks to the Azure Files REST API of a storage account to list its shares, list the open file
 * handles on a share and force-close one handle. Each method resolves the storage account from its
 * resource id through the management SDK, reads an account key and signs every request with Shared
 * Key authorization built by AzureStorageAuthenticationHelper. The two list methods follow
 * continuation markers until none is returned and merge the pages into one result. Handles from
 * GetHandlesFromFileShareAsync carry their share name, so they can be passed straight to
 * CloseHandlesFromFileShareAsync. All three show a wait cursor while running and restore the
 * previous one on every exit.
 */
using Microsoft.Azure.Management.Fluent;
using Microsoft.Azure.Management.ResourceManager.Fluent.Core;
using Microsoft.Azure.Management.Storage.Fluent.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Input;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace WVDAdmin
{
    public partial class WVD
    {
        /// <summary>
        /// Force-closes one open handle on an Azure Files share. Returns true only when the service
        /// answers 200 OK; any other status or an exception is logged and gives false.
        /// </summary>
        public static async Task<bool> CloseHandlesFromFileShareAsync(string storageAccountId, AzureFilesHandler.Handle handle)
        {
            Cursor oldCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;

            AzureFilesHandler azureFilesHandlerReturn = new AzureFilesHandler();

            try
            {
                // Getting an access token
                Microsoft.Azure.Management.Fluent.Azure azAuthentication = await GetAzureAuthentication(GetSubscriptionFromResourceId(storageAccountId));

                // GetSubscriptionFromResourceId reads segment 2 of storageAccountId, so a full
                // resource id is expected; both the authentication and the account lookup depend
                // on it.
                Microsoft.Azure.Management.Storage.Fluent.IStorageAccount storageAccount = azAuthentication.StorageAccounts.GetById(storageAccountId);
                // Requests are signed with the first account key returned.
                string storageAccountKey = storageAccount.GetKeys()[0].Value;
                string storageAccountName = storageAccount.Name;
                // handle.ShareName and handle.Path are appended as they are, so ShareName must
                // already be set, as GetHandlesFromFileShareAsync does for every handle it
                // returns.
                string url = storageAccount.Inner.PrimaryEndpoints.File + handle.ShareName + "/" + handle.Path + "?comp=forceclosehandles";

                HttpClient httpClient = new HttpClient();

                // Fill request data
                using (HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Put, url))
                {
                    httpRequestMessage.Headers.Add("x-ms-handle-id", handle.HandleId);
                    DateTime now = DateTime.UtcNow;
                    httpRequestMessage.Headers.Add("x-ms-date", now.ToString("R", CultureInfo.InvariantCulture));
                    httpRequestMessage.Headers.Add("x-ms-version", "2019-07-07");
                    // Signed last, with the same now that went into x-ms-date. The Shared Key
                    // signature covers the x-ms- headers, so all of them have to be on the request
                    // before this call.
                    httpRequestMessage.Headers.Authorization = AzureStorageAuthenticationHelper.GetAuthorizationHeader(
                        storageAccountName, storageAccountKey, now, httpRequestMessage);

                    // Send request to API
                    using (HttpResponseMessage httpResponseMessage = await httpClient.SendAsync(httpRequestMessage))
                    {
                        if (httpResponseMessage.StatusCode != HttpStatusCode.OK)
                        {
                            Log.Error("While accessing the API: " + httpResponseMessage.ReasonPhrase);
                            // No finally block restores the cursor, so each exit path sets it back
                            // itself.
                            Mouse.OverrideCursor = oldCursor;
                            return false;
                        }

                        Log.Info("File handle on share " + handle.ShareName + " closed: " + handle.Path);
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Error("While processing data from a storage account: " + exc.Message);
                Mouse.OverrideCursor = oldCursor;
                return false;
            }
            Mouse.OverrideCursor = oldCursor;
            return true;
        }

        /// <summary>
        /// Lists every open handle on a share, including subfolders through x-ms-recursive, across
        /// all result pages. Returns null on any non-200 page or exception, discarding the pages
        /// already read.
        /// </summary>
        public static async Task<AzureFilesHandler> GetHandlesFromFileShareAsync(string storageAccountId, string share)
        {
            Cursor oldCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;


            AzureFilesHandler azureFilesHandlerReturn = new AzureFilesHandler();

            try
            {
                // Getting an access token
                Microsoft.Azure.Management.Fluent.Azure azAuthentication = await GetAzureAuthentication(GetSubscriptionFromResourceId(storageAccountId));

                Microsoft.Azure.Management.Storage.Fluent.IStorageAccount storageAccount = azAuthentication.StorageAccounts.GetById(storageAccountId);
                string storageAccountKey = storageAccount.GetKeys()[0].Value;
                string storageAccountName = storageAccount.Name;
                // An empty marker asks for the first page. Each response's NextMarker is sent
                // back, URL-escaped, until it comes back null or empty.
                string marker = "";

                do
                {

                    // The marker is URL-encoded, as it can hold reserved characters.
                    string url = storageAccount.Inner.PrimaryEndpoints.File + share + "?comp=listhandles&marker=" + Uri.EscapeDataString(marker);

                    HttpClient httpClient = new HttpClient();
                    AzureFilesHandler azureFilesHandler = null;

                    // Fill request data
                    using (HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        httpRequestMessage.Headers.Add("x-ms-recursive", "true");
                        DateTime now = DateTime.UtcNow;
                        httpRequestMessage.Headers.Add("x-ms-date", now.ToString("R", CultureInfo.InvariantCulture));
                        httpRequestMessage.Headers.Add("x-ms-version", "2019-07-07");
                        httpRequestMessage.Headers.Authorization = AzureStorageAuthenticationHelper.GetAuthorizationHeader(
                            storageAccountName, storageAccountKey, now, httpRequestMessage);

                        // Send request to API
                        using (HttpResponseMessage httpResponseMessage = await httpClient.SendAsync(httpRequestMessage))
                        {
                            // The marker is cleared before the status check, so only a
                            // successfully deserialized page can set the next one.
                            marker = "";

                            if (httpResponseMessage.StatusCode != HttpStatusCode.OK)
                            {
                                Log.Error("While accessing the API: " + httpResponseMessage.ReasonPhrase);
                                Mouse.OverrideCursor = oldCursor;
                                return null;
                            }

                            string content = await httpResponseMessage.Content.ReadAsStringAsync();
                            XElement doc = XElement.Parse(content);

                            // Deserialize handles
                            using (var reader = new StringReader(content))
                            {
                                XmlSerializerFactory serializerFactory = new XmlSerializerFactory();
                                // The XML root is EnumerationResults, so the serializer is given
                                // that root name explicitly. Each page's handles are appended to
                                // the combined result.
                                XmlSerializer serializer = serializerFactory.CreateSerializer(typeof(AzureFilesHandler), new XmlRootAttribute("EnumerationResults"));
                                azureFilesHandler = (AzureFilesHandler)serializer.Deserialize(reader);
                                azureFilesHandlerReturn.Entries.Handle.AddRange(azureFilesHandler.Entries.Handle);
                                Log.Info("Getting file handles from storage account: " + azureFilesHandler.Entries.Handle.Count);
                            }
                        }
                    }
                    // A null NextMarker is turned into an empty string, which ends the loop
                    // through the condition below.
                    if (azureFilesHandler.NextMarker == null)
                    {
                        marker = "";
                    }
                    else
                    {
                        marker = azureFilesHandler.NextMarker;
                    }
                } while (String.IsNullOrEmpty(marker) == false);
            }
            catch (Exception exc)
            {
                Log.Error("While processing data from a storage account: " + exc.Message);
                Mouse.OverrideCursor = oldCursor;
                return null;
            }

            Mouse.OverrideCursor = oldCursor;
            // Stamps every handle with the share it was listed from, so
            // CloseHandlesFromFileShareAsync can build its URL from handle.ShareName.
            for (int i = 0; i < azureFilesHandlerReturn.Entries.Handle.Count; i++)
            {
                azureFilesHandlerReturn.Entries.Handle[i].ShareName = share;
            }
            return azureFilesHandlerReturn;
        }
        /// <summary>
        /// Lists all file shares of the storage account page by page and merges them into one
        /// AzureFilesShares. Like the handle listing, it returns null on any non-200 page or
        /// exception, dropping pages already read.
        /// </summary>
        public static async Task<AzureFilesShares> GetSharesFromFileStorageAsync(string storageAccountId)
        {
            Cursor oldCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;


            AzureFilesShares azureFilesHandlerReturn = new AzureFilesShares();

            try
            {
                // Getting an access token
                Microsoft.Azure.Management.Fluent.Azure azAuthentication = await GetAzureAuthentication(GetSubscriptionFromResourceId(storageAccountId));

                Microsoft.Azure.Management.Storage.Fluent.IStorageAccount storageAccount = azAuthentication.StorageAccounts.GetById(storageAccountId);
                string storageAccountKey = storageAccount.GetKeys()[0].Value;
                string storageAccountName = storageAccount.Name;
                string marker = "";

                do
                {

                    // The list request goes to the file endpoint root with comp=list; the marker
                    // is escaped the same way as for handles.
                    string url = storageAccount.Inner.PrimaryEndpoints.File + "?comp=list&marker=" + Uri.EscapeDataString(marker);

                    HttpClient httpClient = new HttpClient();
                    AzureFilesShares filesandFolders = null;

                    // Fill request data
                    using (HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        httpRequestMessage.Headers.Add("x-ms-recursive", "true");
                        DateTime now = DateTime.UtcNow;
                        httpRequestMessage.Headers.Add("x-ms-date", now.ToString("R", CultureInfo.InvariantCulture));
                        httpRequestMessage.Headers.Add("x-ms-version", "2019-07-07");
                        httpRequestMessage.Headers.Authorization = AzureStorageAuthenticationHelper.GetAuthorizationHeader(
                            storageAccountName, storageAccountKey, now, httpRequestMessage);

                        // Send request to API
                        using (HttpResponseMessage httpResponseMessage = await httpClient.SendAsync(httpRequestMessage))
                        {
                            marker = "";

                            if (httpResponseMessage.StatusCode != HttpStatusCode.OK)
                            {
                                Log.Error("While accessing the API: " + httpResponseMessage.ReasonPhrase);
                                Mouse.OverrideCursor = oldCursor;
                                return null;
                            }

                            string content = await httpResponseMessage.Content.ReadAsStringAsync();

                            // Deserialize shares
                            using (var reader = new StringReader(content))
                            {
                                XmlSerializerFactory serializerFactory = new XmlSerializerFactory();
                                XmlSerializer serializer = serializerFactory.CreateSerializer(typeof(AzureFilesShares), new XmlRootAttribute("EnumerationResults"));
                                filesandFolders = (AzureFilesShares)serializer.Deserialize(reader);
                                // Appends this page's shares to the combined list, which is
                                // returned only after the last page.
                                azureFilesHandlerReturn.Shares.Share.AddRange(filesandFolders.Shares.Share);
                                Log.Info("Getting file shares from storage account: " + filesandFolders.Shares.Share.Count);
                            }
                        }
                    }
                    // Same marker handling as the handle listing: the loop ends once NextMarker is
                    // missing or empty.
                    if (filesandFolders.NextMarker == null)
                    {
                        marker = "";
                    }
                    else
                    {
                        marker = filesandFolders.NextMarker;
                    }
                } while (String.IsNullOrEmpty(marker) == false);
            }
            catch (Exception exc)
            {
                Log.Error("While processing data from a storage account: " + exc.Message);
                Mouse.OverrideCursor = oldCursor;
                return null;
            }

            Mouse.OverrideCursor = oldCursor;
            return azureFilesHandlerReturn;
        }
    }
}
