/*
 * Deserializes a JSON list of directory objects: OdataContext keeps the response's context URL,
 * and Values holds one Value per entry. Value merges group-style keys such as groupTypes and
 * securityEnabled with user-style keys such as givenName and userPrincipalName, so any key an
 * entry lacks leaves its property null. Members typed object accept any JSON token, which
 * Newtonsoft.Json stores as a primitive or a JToken rather than a fixed type.
 */
using Newtonsoft.Json;
using System;

namespace WVDAdmin
{
    public partial class WVD
    {
        public class AadObjectsResponse
        {
            [JsonProperty("@odata.context")]
            public Uri OdataContext { get; set; }

            /// <summary>
            /// Null when the value key is absent; an empty JSON array gives an empty array, so
            /// check both before iterating.
            /// </summary>
            [JsonProperty("value")]
            public Value[] Values { get; set; }

            public class Value
            {
                /// <summary>
                /// Carries the entry's OData type string; the typed members give no other marker of
                /// what kind of object the entry is.
                /// </summary>
                [JsonProperty("@odata.type")]
                public string OdataType { get; set; }

                /// <summary>
                /// Non-nullable Guid, so an id string that does not parse as a Guid makes
                /// deserialization of the whole response fail.
                /// </summary>
                [JsonProperty("id")]
                public Guid Id { get; set; }

                /// <summary>
                /// Typed object, so with default settings a date-looking string arrives as a
                /// DateTime, not a DateTimeOffset.
                /// </summary>
                [JsonProperty("deletedDateTime")]
                public object DeletedDateTime { get; set; }

                [JsonProperty("classification")]
                public object Classification { get; set; }

                /// <summary>
                /// NullValueHandling.Ignore skips a JSON null when reading, leaving the property
                /// null, and omits the key when it is serialized while null.
                /// </summary>
                [JsonProperty("createdDateTime", NullValueHandling = NullValueHandling.Ignore)]
                public DateTimeOffset? CreatedDateTime { get; set; }

                /// <summary>
                /// Elements stay as raw JSON values; a missing or null key leaves the array null
                /// rather than empty.
                /// </summary>
                [JsonProperty("creationOptions", NullValueHandling = NullValueHandling.Ignore)]
                public object[] CreationOptions { get; set; }

                [JsonProperty("description")]
                public object Description { get; set; }

                /// <summary>
                /// No NullValueHandling setting here, so on serialization a null name is written as
                /// null rather than omitted.
                /// </summary>
                [JsonProperty("displayName")]
                public string DisplayName { get; set; }

                [JsonProperty("groupTypes", NullValueHandling = NullValueHandling.Ignore)]
                public object[] GroupTypes { get; set; }

                [JsonProperty("isAssignableToRole")]
                public object IsAssignableToRole { get; set; }

                [JsonProperty("mail")]
                public object Mail { get; set; }

                /// <summary>
                /// Nullable bool: null means the key was absent or null, which a plain bool would
                /// have reported as false.
                /// </summary>
                [JsonProperty("mailEnabled", NullValueHandling = NullValueHandling.Ignore)]
                public bool? MailEnabled { get; set; }

                [JsonProperty("mailNickname", NullValueHandling = NullValueHandling.Ignore)]
                public string MailNickname { get; set; }

                [JsonProperty("onPremisesDomainName")]
                public object OnPremisesDomainName { get; set; }

                [JsonProperty("onPremisesLastSyncDateTime", NullValueHandling = NullValueHandling.Ignore)]
                public DateTimeOffset? OnPremisesLastSyncDateTime { get; set; }

                [JsonProperty("onPremisesNetBiosName")]
                public object OnPremisesNetBiosName { get; set; }

                [JsonProperty("onPremisesSamAccountName")]
                public object OnPremisesSamAccountName { get; set; }

                [JsonProperty("onPremisesSecurityIdentifier", NullValueHandling = NullValueHandling.Ignore)]
                public string OnPremisesSecurityIdentifier { get; set; }

                [JsonProperty("onPremisesSyncEnabled", NullValueHandling = NullValueHandling.Ignore)]
                public bool? OnPremisesSyncEnabled { get; set; }

                [JsonProperty("preferredDataLocation")]
                public object PreferredDataLocation { get; set; }

                [JsonProperty("proxyAddresses", NullValueHandling = NullValueHandling.Ignore)]
                public object[] ProxyAddresses { get; set; }

                [JsonProperty("renewedDateTime", NullValueHandling = NullValueHandling.Ignore)]
                public DateTimeOffset? RenewedDateTime { get; set; }

                [JsonProperty("resourceBehaviorOptions", NullValueHandling = NullValueHandling.Ignore)]
                public object[] ResourceBehaviorOptions { get; set; }

                [JsonProperty("resourceProvisioningOptions", NullValueHandling = NullValueHandling.Ignore)]
                public object[] ResourceProvisioningOptions { get; set; }

                [JsonProperty("securityEnabled", NullValueHandling = NullValueHandling.Ignore)]
                public bool? SecurityEnabled { get; set; }

                [JsonProperty("securityIdentifier", NullValueHandling = NullValueHandling.Ignore)]
                public string SecurityIdentifier { get; set; }

                [JsonProperty("visibility")]
                public object Visibility { get; set; }

                [JsonProperty("onPremisesProvisioningErrors", NullValueHandling = NullValueHandling.Ignore)]
                public object[] OnPremisesProvisioningErrors { get; set; }

                [JsonProperty("businessPhones", NullValueHandling = NullValueHandling.Ignore)]
                public object[] BusinessPhones { get; set; }

                [JsonProperty("givenName")]
                public object GivenName { get; set; }

                [JsonProperty("jobTitle")]
                public object JobTitle { get; set; }

                [JsonProperty("mobilePhone")]
                public object MobilePhone { get; set; }

                [JsonProperty("officeLocation")]
                public object OfficeLocation { get; set; }

                [JsonProperty("preferredLanguage")]
                public object PreferredLanguage { get; set; }

                [JsonProperty("surname")]
                public object Surname { get; set; }

                /// <summary>
                /// Null whenever the entry's JSON has no userPrincipalName key or sends null for
                /// it.
                /// </summary>
                [JsonProperty("userPrincipalName", NullValueHandling = NullValueHandling.Ignore)]
                public string UserPrincipalName { get; set; }
            }
        }

    }
}
