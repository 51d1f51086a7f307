/*
 * Pins Config's activation code both ways. Encode turns a server key into the code typed on the
 * phone, and SetUrl turns that code back into the API base, the login URL and the client name,
 * which depend on whether the server is listed and on the key's trailing tag.
 */
using VELTAREX.Utils;
using Xunit;

namespace VELTAREX.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void ActivationCodeGivesBackTheServerUrlAndClient()
        {
            var config = new Config();
            var code = config.Encode("localhost:8443t00");
            Assert.Equal("l#0#-###8-#l:c-4a#t-0s##-43to-h###-#o##", code);

            config.SetUrl(code);
            Assert.Equal("https://localhost:8443/VeltaRexDeviceWebServices/api/", config.BaseApiURL);
            // The login URL is the API base followed by User.
            Assert.Equal("https://localhost:8443/VeltaRexDeviceWebServices/api/User", config.LoginURL);
            Assert.Equal("OTHER", config.ClientName);
        }

        [Fact]
        public void ListedServerGivesItsClientAndShortNameGetsTheSaasDomain()
        {
            var config = new Config();
            var code = config.Encode("DEV01t00");
            Assert.Equal("tE0V-0D01", code);

            config.SetUrl(code);
            Assert.Equal("NORTHWIRE", config.ClientName);
            Assert.Equal("https://DEV01.fieldsaas.example/VeltaRexDeviceWebServices/api/", config.BaseApiURL);

            config.SetUrl(config.Encode("srv1t05"));
            Assert.Equal("OTHER", config.ClientName);
            // The tag's digits, 05 here, are appended to the web services path segment, where t00
            // above added none.
            Assert.Equal("https://srv1.fieldsaas.example/VeltaRexDeviceWebServices05/api/", config.BaseApiURL);
        }

        [Fact]
        public void KeyWithoutTagEncodesToNothing()
        {
            var config = new Config();
            // A key lacking the trailing tag encodes to an empty string, whether it is long or
            // short.
            Assert.Equal("", config.Encode("localhost"));
            Assert.Equal("", config.Encode("ab"));
        }
    }
}
