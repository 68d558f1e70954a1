using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using Xunit;

namespace WVDAdmin.Tests
{
    public class AzureFilesTests
    {
        // Read as WVD.4 reads the service's answers: the root EnumerationResults mapped onto the class.
        private static T Read<T>(string xml)
        {
            var serializer = new XmlSerializerFactory().CreateSerializer(typeof(T), new XmlRootAttribute("EnumerationResults"));
            using (var reader = new StringReader(xml))
                return (T)serializer.Deserialize(reader);
        }

        [Fact]
        public void ListSharesAnswerGivesNamesAndNextMarker()
        {
            var shares = Read<AzureFilesShares>("<?xml version=\"1.0\" encoding=\"utf-8\"?><EnumerationResults ServiceEndpoint=\"https://acct.file.core.windows.net/\"><Marker /><Shares>" +
                "<Share><Name>profiles</Name><Properties><Quota>100</Quota></Properties></Share><Share><Name>apps</Name></Share></Shares><NextMarker>page2</NextMarker></EnumerationResults>");

            Assert.Equal(new[] { "profiles", "apps" }, shares.Shares.Share.ConvertAll(s => s.Name));
            Assert.Equal("page2", shares.NextMarker);
        }

        [Fact]
        public void ListHandlesAnswerGivesHandlesAndEmptyAnswerGivesNone()
        {
            var handles = Read<AzureFilesHandler>("<EnumerationResults><HandleList><Handle><HandleId>4711</HandleId><Path>user1/profile.vhdx</Path>" +
                "<FileId>1</FileId><SessionId>2</SessionId><ClientIp>client1:445</ClientIp><OpenTime>Sun, 13 Dec 2026 10:00:00 GMT</OpenTime></Handle></HandleList><NextMarker /></EnumerationResults>");
            var empty = Read<AzureFilesHandler>("<EnumerationResults><HandleList /><NextMarker /></EnumerationResults>");

            var handle = Assert.Single(handles.Entries.Handle);
            Assert.Equal("4711", handle.HandleId);
            Assert.Equal("user1/profile.vhdx", handle.Path);
            Assert.Equal("client1:445", handle.ClientIp);
            Assert.True(string.IsNullOrEmpty(handles.NextMarker));
            Assert.Empty(empty.Entries.Handle);
        }

        [Fact]
        public void RequestIsSignedWithTheSharedKey()
        {
            var key = Convert.ToBase64String(Encoding.UTF8.GetBytes("storage-account-key"));
            var now = new DateTime(2026, 12, 13, 10, 0, 0, DateTimeKind.Utc);
            var request = new HttpRequestMessage(HttpMethod.Get, "https://acct.file.core.windows.net/share1?comp=listhandles&marker=");
            request.Headers.Add("x-ms-recursive", "true");
            request.Headers.Add("x-ms-date", now.ToString("R"));
            request.Headers.Add("x-ms-version", "2019-07-07");

            var header = AzureStorageAuthenticationHelper.GetAuthorizationHeader("acct", key, now, request);

            var stringToSign = "GET\n\n\n\n\n\n\n\n\n\n\n\n" +
                               "x-ms-date:Sun, 13 Dec 2026 10:00:00 GMT\nx-ms-recursive:true\nx-ms-version:2019-07-07\n" +
                               "/acct/share1\ncomp:listhandles\nmarker:";
            string expected;
            using (var hmac = new HMACSHA256(Convert.FromBase64String(key)))
                expected = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));
            Assert.Equal("SharedKey", header.Scheme);
            Assert.Equal("acct:" + expected, header.Parameter);
        }
    }
}
