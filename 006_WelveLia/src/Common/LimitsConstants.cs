/*
 * Upload size caps in bytes, a level-count cap, and allowed extensions, all lowercase and written
 * with a leading dot.
 */
namespace WelveLia.Common
{
    public class LimitsConstants
    {
        public static class Limits
        {
            /// <summary>
            /// 104857600 = 100 × 1024 × 1024.
            /// </summary>
            public const uint ENTERPRISE_UPLOAD_MAX_LIMIT_BYTES = 104857600;                      //в байтах = 100мб
            /// <summary>
            /// 1048576000 = 1000 × 1048576.
            /// </summary>
            public const long EVENT_LOG_UPLOAD_MAX_LIMIT_BYTES = 1048576000;                      //в байтах = 1гб
            public const long EVENT_LOG_PREVIEW_MAX_LIMIT_BYTES = 104857600;                      //в байтах = 100мб

            public const uint ALLOWED_MAX_LEVEL_NUMBER = 30;

            public static readonly string[] ALLOWED_FILE_EXTENSIONS = { ".doc", ".docx", ".pdf", 
                ".txt", ".rtf", ".odt", ".md", ".png", ".jpg", ".jpeg", ".bmp", ".webp", ".gif", 
                ".xlsx", ".xls", ".csv", ".ods", ".ppt", ".pptx", ".odp", ".json", ".xml", ".yaml", ".yml" };

            /// <summary>
            /// Every image extension here also appears in ALLOWED_FILE_EXTENSIONS.
            /// </summary>
            public static readonly string[] ALLOWED_IMAGE_EXTENSIONS = { ".png", ".jpg", ".jpeg", ".bmp", ".webp", ".gif" };
        }
    }
}
