using System;
using System.Globalization;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WVDAdmin.Tests
{
    public class JsonModelTests
    {
        [Fact]
        public void TokenResponsesReadEpochSecondsAsDates()
        {
            var json = "{\"token_type\":\"Bearer\",\"expires_in\":\"3599\",\"expires_on\":\"86400\",\"not_before\":\"0\",\"resource\":\"https://management.core.windows.net/\",\"access_token\":\"abc\"}";

            var auth = JsonConvert.DeserializeObject<WVD.AuthObj>(json);
            var token = JsonConvert.DeserializeObject<WVD.AccessToken>(json);

            Assert.Equal(new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc), auth.expires_on);
            Assert.Equal("abc", auth.access_token);
            Assert.Equal(86400, token.ExpiresOn);
            Assert.Equal(3599, token.ExpiresIn);
            Assert.Equal("https://management.core.windows.net/", token.Resource.ToString());
            Assert.Contains("86400", JsonConvert.SerializeObject(auth));
        }

        [Fact]
        public void EpochSecondsWithFractionAreWrittenAsJsonNumberUnderCommaCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                var json = JsonConvert.SerializeObject(new WVD.AuthObj { expires_on = epoch.AddSeconds(5401.5), not_before = epoch });

                var written = JObject.Parse(json);

                Assert.Equal(5401.5, (double)written["expires_on"]);
                Assert.Equal(0, (double)written["not_before"]);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void MalformedEpochFailsTheRead()
        {
            Assert.ThrowsAny<Exception>(() => JsonConvert.DeserializeObject<WVD.AuthObj>("{\"expires_on\":\"soon\"}"));
        }

        [Fact]
        public void UnknownEnumValuesFallBackToTheDefault()
        {
            var settings = new JsonSerializerSettings();
            settings.Converters.Add(new StringEnumFailureConverter<WVD.V2.SessionState> { DefaultValue = WVD.V2.SessionState.Unknown });

            Assert.Equal(WVD.V2.SessionState.Unknown, JsonConvert.DeserializeObject<WVD.V2.SessionState>("\"Hibernated\"", settings));
            Assert.Equal(WVD.V2.SessionState.Active, JsonConvert.DeserializeObject<WVD.V2.SessionState>("\"Active\"", settings));
        }

        [Fact]
        public void ClassicObjectsGetStableCaseInsensitiveIds()
        {
            var a = new WVD.HostPool { TenantName = "Tenant", TenantGroupName = "Group", HostPoolName = "Pool1" };
            var b = new WVD.HostPool { TenantName = "tenant", TenantGroupName = "GROUP", HostPoolName = "POOL1" };
            var v2 = new WVD.HostPool { TenantGroupName = "\\\\WVD2\\\\", TenantName = "Sub/RG", HostPoolName = "Pool1" };

            Assert.Equal(a.Uuid, b.Uuid);
            Assert.Equal(WVD.GetMd5HashAsGuid("tenant/group/pool1"), a.Uuid);
            Assert.Equal(WVD.GetMd5HashAsGuid("sub/rg"), v2.Uuid);
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", WVD.GetMd5Hash("ABC").Replace("-", ""), ignoreCase: true);
            Assert.Equal(string.Empty, WVD.GetMd5HashCode(""));
            Assert.ThrowsAny<Exception>(() => WVD.GetMd5Hash(""));
        }

        [Fact]
        public void ToolsEncodeAndDecodeBase64()
        {
            Assert.Equal("", Tools.EncodeTo64((string)null));
            Assert.Equal("pässwort", Tools.DecodeFrom64(Tools.EncodeTo64("pässwort")));
            Assert.Equal("0A,FF", Tools.ByteArrayToString(Tools.DecodeFrom64ToByteArray(Tools.EncodeTo64(new byte[] { 0x0A, 0xFF }))));
            Assert.Throws<FormatException>(() => Tools.DecodeFrom64("not base64!"));
        }
    }
}
