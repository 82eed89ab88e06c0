/*
 * Checks that SetServer switches the shared AuthUrlApi to the URL of the chosen server.
 */
using Xunit;

namespace Launcher
{
    public class DomainTests
    {
        [Fact]
        public void SetServerGivesAuthUrlOfThatServer()
        {
            Domain.SetServer(ServerType.QA);
            Assert.Equal("https://apigateway-qa.company.example/api/v2/auth", Domain.AuthUrlApi);

            // Domain holds static state, so this second call replaces the QA setting made above.
            Domain.SetServer(ServerType.Prod);
            Assert.Equal("https://api-gateway.company.example/api/v2/auth", Domain.AuthUrlApi);
        }
    }
}
