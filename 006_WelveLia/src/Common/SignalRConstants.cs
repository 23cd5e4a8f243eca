/*
 * Hub route paths, each starting with a slash, which clients must connect to exactly.
 */
namespace WelveLia.Common
{
    public class SignalRConstants
    {
        public const string ActionHubPath = "/actionhub";
        public const string TaskRecorderHubPath = "/trhub";
        public const string IntelligenceHubPath = "/hubs/intelligence";
    }
}
