/*
 * Holds the chosen server environment and the auth endpoint derived from it. SetServer must run
 * before AuthUrlApi is used, because AuthUrlApi stays "NONE" until then.
 */
namespace Launcher
{
    public static class Domain
    {
        static ServerType selectedServer = ServerType.None;

        static Dictionary<ServerType, string> baseUrls = new Dictionary<ServerType, string>()
        {
            { ServerType.None, "NONE" },
            {ServerType.QA, "https://apigateway-qa.company.example" },
            {ServerType.PreProd, "https://api-gateway-preprod.company.example" },
            {ServerType.Slots, "https://apigateway-slots.company.example" },
            {ServerType.Prod, "https://api-gateway.company.example" }
        };

        public static string AuthUrlApi { get; private set; } = "NONE";

        private const string apiVersion = "api/v2";

        public static void SetServer(ServerType serverType)
        {
            selectedServer = serverType;
            // For example, ServerType.QA gives the QA base address followed by "/api/v2/auth"; a
            // value missing from baseUrls throws KeyNotFoundException.
            AuthUrlApi = baseUrls[selectedServer] + '/' + apiVersion + "/auth";
        }
    }
}
