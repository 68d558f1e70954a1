using System;
using System.Globalization;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WVDAdmin.Tests
{
    public class ResourceGraphTests
    {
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
    }
}
