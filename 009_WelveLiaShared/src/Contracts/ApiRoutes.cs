/*
 * Route constants for the API, grouped into nested classes by area. GetFullRoute joins prefix and
 * path with no separator handling, and BuildGetMapDataUrl adds a fixed query string to the
 * map-data route.
 */
namespace WelveLia.Shared.Contracts;

public static class ApiRoutes
{
    public const string ApiPrefix = "api/v0";

    public static string GetFullRoute(string prefix, string path) => prefix + path;

    public static class NodeMap
    {
        private const string Base = "/api/v0/nodes-map";

        public const string GetHomeItems = "/api/v0/home/dashboard";
        public const string GetMapData = $"{Base}/get-map-data";

        public static string BuildGetMapDataUrl(string parentId, int version)
        {
            var queryParameters = new List<string>
            {
                $"parentId={parentId}",
                $"version={version}",
                "isArchived=false"
            };

            // For example, parentId "abc" and version 3 give
            // "/api/v0/nodes-map/get-map-data?parentId=abc&version=3&isArchived=false"; isArchived
            // is always false.
            return $"{GetMapData}?{string.Join("&", queryParameters)}";
        }
    }
    
    public static class Ai
    {
        private const string Base = "/api/v0/ai-assistant";

        public const string CreateSpace = $"{Base}/create-space-callback";
        public const string CreateMap = $"{Base}/create-map-callback";
    }
}
