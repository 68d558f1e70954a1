// Stand-in for the Azure.ResourceManager.Network package (not served here): only the members WVDAdmin calls, sent as Microsoft.Network REST requests through the ArmClient's pipeline of Azure.ResourceManager.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Azure.Core;
using Azure.Core.Pipeline;
using Azure.ResourceManager.Network.Models;
using Azure.ResourceManager.Resources;

namespace Azure.ResourceManager.Network
{
    public static class NetworkExtensions
    {
        public static NetworkSecurityGroupCollection GetNetworkSecurityGroups(this ResourceGroupResource resourceGroupResource)
        {
            return resourceGroupResource.GetCachedClient(client => new NetworkSecurityGroupCollection(client, resourceGroupResource.Id));
        }

        public static NetworkInterfaceCollection GetNetworkInterfaces(this ResourceGroupResource resourceGroupResource)
        {
            return resourceGroupResource.GetCachedClient(client => new NetworkInterfaceCollection(client, resourceGroupResource.Id));
        }

        public static NetworkInterfaceResource GetNetworkInterfaceResource(this ArmClient client, ResourceIdentifier id)
        {
            return new NetworkInterfaceResource(client, id);
        }
    }

    public class NetworkSecurityGroupCollection : ArmCollection
    {
        internal NetworkSecurityGroupCollection(ArmClient client, ResourceIdentifier id) : base(client, id)
        {
        }

        public virtual async Task<ArmOperation<NetworkSecurityGroupResource>> CreateOrUpdateAsync(WaitUntil waitUntil, string networkSecurityGroupName, NetworkSecurityGroupData data, CancellationToken cancellationToken = default)
        {
            var body = new { location = data.Location?.Name, properties = new { } };
            var response = await NetworkRequest.RunAsync(Pipeline, Endpoint, RequestMethod.Put, Id.AppendProviderResource("Microsoft.Network", "networkSecurityGroups", networkSecurityGroupName), body, cancellationToken).ConfigureAwait(false);
            var id = new ResourceIdentifier(NetworkRequest.Read(response).GetProperty("id").GetString());
            return new NetworkArmOperation<NetworkSecurityGroupResource>(new NetworkSecurityGroupResource(Client, id), response);
        }
    }

    public class NetworkSecurityGroupResource : ArmResource
    {
        internal NetworkSecurityGroupResource(ArmClient client, ResourceIdentifier id) : base(client, id)
        {
        }

        public virtual SecurityRuleCollection GetSecurityRules()
        {
            return new SecurityRuleCollection(Client, Id);
        }

        public virtual async Task<ArmOperation> DeleteAsync(WaitUntil waitUntil, CancellationToken cancellationToken = default)
        {
            var response = await NetworkRequest.RunAsync(Pipeline, Endpoint, RequestMethod.Delete, Id, null, cancellationToken).ConfigureAwait(false);
            return new NetworkArmOperation(response);
        }
    }

    public class SecurityRuleCollection : ArmCollection
    {
        internal SecurityRuleCollection(ArmClient client, ResourceIdentifier id) : base(client, id)
        {
        }

        public virtual async Task<ArmOperation> CreateOrUpdateAsync(WaitUntil waitUntil, string securityRuleName, SecurityRuleData data, CancellationToken cancellationToken = default)
        {
            var body = new
            {
                properties = new
                {
                    priority = data.Priority,
                    protocol = data.Protocol?.ToString(),
                    direction = data.Direction?.ToString(),
                    access = data.Access?.ToString(),
                    sourceAddressPrefix = data.SourceAddressPrefix,
                    destinationAddressPrefix = data.DestinationAddressPrefix,
                    sourcePortRange = data.SourcePortRange,
                    destinationPortRange = data.DestinationPortRange
                }
            };
            var response = await NetworkRequest.RunAsync(Pipeline, Endpoint, RequestMethod.Put, Id.AppendChildResource("securityRules", securityRuleName), body, cancellationToken).ConfigureAwait(false);
            return new NetworkArmOperation(response);
        }
    }

    public class NetworkInterfaceCollection : ArmCollection
    {
        internal NetworkInterfaceCollection(ArmClient client, ResourceIdentifier id) : base(client, id)
        {
        }

        public virtual async Task<ArmOperation<NetworkInterfaceResource>> CreateOrUpdateAsync(WaitUntil waitUntil, string networkInterfaceName, NetworkInterfaceData data, CancellationToken cancellationToken = default)
        {
            var body = new
            {
                location = data.Location?.Name,
                properties = new
                {
                    ipConfigurations = data.IPConfigurations.Select(ipConfiguration => new
                    {
                        name = ipConfiguration.Name,
                        properties = new
                        {
                            subnet = ipConfiguration.Subnet == null ? null : new { id = ipConfiguration.Subnet.Id?.ToString() },
                            privateIPAddressVersion = ipConfiguration.PrivateIPAddressVersion?.ToString(),
                            privateIPAllocationMethod = ipConfiguration.PrivateIPAllocationMethod?.ToString()
                        }
                    })
                }
            };
            var response = await NetworkRequest.RunAsync(Pipeline, Endpoint, RequestMethod.Put, Id.AppendProviderResource("Microsoft.Network", "networkInterfaces", networkInterfaceName), body, cancellationToken).ConfigureAwait(false);
            return new NetworkArmOperation<NetworkInterfaceResource>(new NetworkInterfaceResource(Client, NetworkInterfaceData.FromResponse(response)), response);
        }
    }

    public class NetworkInterfaceResource : ArmResource
    {
        internal NetworkInterfaceResource(ArmClient client, ResourceIdentifier id) : base(client, id)
        {
        }

        internal NetworkInterfaceResource(ArmClient client, NetworkInterfaceData data) : base(client, data.Id)
        {
            Data = data;
        }

        public virtual NetworkInterfaceData Data { get; }

        public virtual async Task<Response<NetworkInterfaceResource>> GetAsync(CancellationToken cancellationToken = default)
        {
            var response = await NetworkRequest.RunAsync(Pipeline, Endpoint, RequestMethod.Get, Id, null, cancellationToken).ConfigureAwait(false);
            return Response.FromValue(new NetworkInterfaceResource(Client, NetworkInterfaceData.FromResponse(response)), response);
        }
    }

    public class NetworkSecurityGroupData
    {
        public AzureLocation? Location { get; set; }
    }

    public class SecurityRuleData
    {
        public ResourceIdentifier Id { get; set; }
        public int? Priority { get; set; }
        public SecurityRuleProtocol? Protocol { get; set; }
        public SecurityRuleDirection? Direction { get; set; }
        public SecurityRuleAccess? Access { get; set; }
        public string SourceAddressPrefix { get; set; }
        public string DestinationAddressPrefix { get; set; }
        public string SourcePortRange { get; set; }
        public string DestinationPortRange { get; set; }
    }

    public class NetworkInterfaceData
    {
        public ResourceIdentifier Id { get; set; }
        public AzureLocation? Location { get; set; }
        public IList<NetworkInterfaceIPConfigurationData> IPConfigurations { get; } = new List<NetworkInterfaceIPConfigurationData>();

        internal static NetworkInterfaceData FromResponse(Response response)
        {
            var root = NetworkRequest.Read(response);
            var data = new NetworkInterfaceData
            {
                Id = new ResourceIdentifier(root.GetProperty("id").GetString()),
                Location = new AzureLocation(root.GetProperty("location").GetString())
            };
            foreach (var ipConfiguration in root.GetProperty("properties").GetProperty("ipConfigurations").EnumerateArray())
            {
                var properties = ipConfiguration.GetProperty("properties");
                data.IPConfigurations.Add(new NetworkInterfaceIPConfigurationData
                {
                    Name = ipConfiguration.GetProperty("name").GetString(),
                    Subnet = new SubnetData { Id = new ResourceIdentifier(properties.GetProperty("subnet").GetProperty("id").GetString()) },
                    PrivateIPAddressVersion = properties.TryGetProperty("privateIPAddressVersion", out var version) ? new NetworkIPVersion(version.GetString()) : (NetworkIPVersion?)null,
                    PrivateIPAllocationMethod = properties.TryGetProperty("privateIPAllocationMethod", out var method) ? new NetworkIPAllocationMethod(method.GetString()) : (NetworkIPAllocationMethod?)null
                });
            }
            return data;
        }
    }

    public class NetworkInterfaceIPConfigurationData
    {
        public string Name { get; set; }
        public SubnetData Subnet { get; set; }
        public NetworkIPVersion? PrivateIPAddressVersion { get; set; }
        public NetworkIPAllocationMethod? PrivateIPAllocationMethod { get; set; }
    }

    public class SubnetData
    {
        public ResourceIdentifier Id { get; set; }
    }

    internal static class NetworkRequest
    {
        private const string ApiVersion = "2023-09-01";
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

        // Sends the request; a long-running one is polled at its Azure-AsyncOperation address until it ends, and a PUT then reads the resource back.
        public static async Task<Response> RunAsync(HttpPipeline pipeline, Uri endpoint, RequestMethod method, ResourceIdentifier id, object body, CancellationToken cancellationToken)
        {
            var uri = new Uri(endpoint, id + "?api-version=" + ApiVersion);
            var response = await SendAsync(pipeline, method, uri, body, cancellationToken).ConfigureAwait(false);
            if (response.Headers.TryGetValue("Azure-AsyncOperation", out string operationUri))
            {
                string status;
                do
                {
                    response.Headers.TryGetValue("Retry-After", out string retryAfter);
                    int.TryParse(retryAfter, out int seconds);
                    await Task.Delay(TimeSpan.FromSeconds(seconds > 0 ? seconds : 5), cancellationToken).ConfigureAwait(false);
                    response = await SendAsync(pipeline, RequestMethod.Get, new Uri(operationUri), null, cancellationToken).ConfigureAwait(false);
                    status = Read(response).GetProperty("status").GetString();
                }
                while (status != "Succeeded" && status != "Failed" && status != "Canceled");
                if (status != "Succeeded")
                    throw new RequestFailedException(response);
                if (method == RequestMethod.Put)
                    response = await SendAsync(pipeline, RequestMethod.Get, uri, null, cancellationToken).ConfigureAwait(false);
            }
            return response;
        }

        public static JsonElement Read(Response response)
        {
            return JsonDocument.Parse(response.Content.ToMemory()).RootElement;
        }

        private static async Task<Response> SendAsync(HttpPipeline pipeline, RequestMethod method, Uri uri, object body, CancellationToken cancellationToken)
        {
            var message = pipeline.CreateMessage();
            message.Request.Method = method;
            message.Request.Uri.Reset(uri);
            message.Request.Headers.Add("Accept", "application/json");
            if (body != null)
            {
                message.Request.Headers.Add("Content-Type", "application/json");
                message.Request.Content = RequestContent.Create(BinaryData.FromObjectAsJson(body, JsonOptions));
            }
            await pipeline.SendAsync(message, cancellationToken).ConfigureAwait(false);
            if (message.Response.IsError)
                throw new RequestFailedException(message.Response);
            return message.Response;
        }
    }

    internal class NetworkArmOperation : ArmOperation
    {
        private readonly Response _response;

        public NetworkArmOperation(Response response)
        {
            _response = response;
        }

        public override string Id => null;
        public override bool HasCompleted => true;
        public override Response GetRawResponse() => _response;
        public override Response UpdateStatus(CancellationToken cancellationToken = default) => _response;
        public override ValueTask<Response> UpdateStatusAsync(CancellationToken cancellationToken = default) => new ValueTask<Response>(_response);
    }

    internal class NetworkArmOperation<T> : ArmOperation<T>
    {
        private readonly Response _response;

        public NetworkArmOperation(T value, Response response)
        {
            Value = value;
            _response = response;
        }

        public override string Id => null;
        public override T Value { get; }
        public override bool HasValue => true;
        public override bool HasCompleted => true;
        public override Response GetRawResponse() => _response;
        public override Response UpdateStatus(CancellationToken cancellationToken = default) => _response;
        public override ValueTask<Response> UpdateStatusAsync(CancellationToken cancellationToken = default) => new ValueTask<Response>(_response);
    }
}

namespace Azure.ResourceManager.Network.Models
{
    public readonly struct SecurityRuleAccess
    {
        private readonly string _value;

        public SecurityRuleAccess(string value)
        {
            _value = value;
        }

        public static SecurityRuleAccess Deny { get; } = new SecurityRuleAccess("Deny");

        public override string ToString() => _value;
    }

    public readonly struct SecurityRuleDirection
    {
        private readonly string _value;

        public SecurityRuleDirection(string value)
        {
            _value = value;
        }

        public static SecurityRuleDirection Inbound { get; } = new SecurityRuleDirection("Inbound");
        public static SecurityRuleDirection Outbound { get; } = new SecurityRuleDirection("Outbound");

        public override string ToString() => _value;
    }

    public readonly struct SecurityRuleProtocol
    {
        private readonly string _value;

        public SecurityRuleProtocol(string value)
        {
            _value = value;
        }

        public static SecurityRuleProtocol Asterisk { get; } = new SecurityRuleProtocol("*");

        public override string ToString() => _value;
    }

    public readonly struct NetworkIPVersion
    {
        private readonly string _value;

        public NetworkIPVersion(string value)
        {
            _value = value;
        }

        public static NetworkIPVersion IPv4 { get; } = new NetworkIPVersion("IPv4");

        public override string ToString() => _value;
    }

    public readonly struct NetworkIPAllocationMethod
    {
        private readonly string _value;

        public NetworkIPAllocationMethod(string value)
        {
            _value = value;
        }

        public static NetworkIPAllocationMethod Dynamic { get; } = new NetworkIPAllocationMethod("Dynamic");

        public override string ToString() => _value;
    }
}
