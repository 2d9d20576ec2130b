/*
 * Sends raw text through Pki.Ask to the running server: an empty JSON object must get "Fail" and a
 * logged signing failure, and non-JSON text must get back exactly Json.NET's own parse error
 * message.
 */
using System.IO;
using Newtonsoft.Json;
using Xunit;

namespace CA_Manager.Tests
{
    [Collection("Pki")]
    public class ServerTests
    {
        [Fact]
        public void RequestWithoutDataToSignIsAnsweredFailAndLogged()
        {
            Assert.Equal("Fail", Pki.Ask("{}", 1)[0]);
            Assert.Contains("Ký thất bại: File input = null", File.ReadAllText(Pki.LogFile));
        }

        [Fact]
        public void TextThatIsNotJsonIsAnsweredWithTheErrorMessage()
        {
            var error = Record.Exception(() => JsonConvert.DeserializeObject<WSServices.DataRequest>("khong phai json"));
            Assert.Equal(error.Message, Pki.Ask("khong phai json", 1)[0]);
        }
    }
}
