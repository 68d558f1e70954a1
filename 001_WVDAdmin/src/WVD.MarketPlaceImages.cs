using System.Collections.Generic;
using System.Threading.Tasks;
using Azure.ResourceManager.Resources;

namespace WVDAdmin
{
    public partial class WVD
    {
        /// <summary>
        /// The marketplace images offered by the rollout; Id is "publisher:offer:sku" and always
        /// deploys the latest version.
        /// </summary>
        public static class MarketPlaceImages
        {
            public class MarketPlaceImage
            {
                public string Id { get; set; }
                public string Name { get; set; }
            }

            public static List<MarketPlaceImage> Images { get; } = new List<MarketPlaceImage>()
            {
                new MarketPlaceImage() { Id = "MicrosoftWindowsDesktop:windows-11:win11-24h2-avd", Name = "Windows 11 Enterprise multi-session 24H2" },
                new MarketPlaceImage() { Id = "MicrosoftWindowsDesktop:office-365:win11-24h2-avd-m365", Name = "Windows 11 Enterprise multi-session 24H2 + Microsoft 365 Apps" },
                new MarketPlaceImage() { Id = "MicrosoftWindowsDesktop:windows-11:win11-23h2-avd", Name = "Windows 11 Enterprise multi-session 23H2" },
                new MarketPlaceImage() { Id = "MicrosoftWindowsDesktop:office-365:win11-23h2-avd-m365", Name = "Windows 11 Enterprise multi-session 23H2 + Microsoft 365 Apps" },
                new MarketPlaceImage() { Id = "MicrosoftWindowsDesktop:windows-10:win10-22h2-avd", Name = "Windows 10 Enterprise multi-session 22H2" },
                new MarketPlaceImage() { Id = "MicrosoftWindowsDesktop:office-365:win10-22h2-avd-m365", Name = "Windows 10 Enterprise multi-session 22H2 + Microsoft 365 Apps" },
            };
        }

        public static class Ssvm
        {
            // Holds "#" + the registration token's expiry (round-trip format), see AddScaleSetFromImage.
            public const string TagImageVersion = "WVD.LastTokenValidTo";
        }

        public static async Task<SubscriptionResource> GetArmSubscription(string subscriptionId)
        {
            await GetArmClient();
            return (await _armClient.GetSubscriptions().GetAsync(subscriptionId)).Value;
        }
    }
}
