/*
 * Media type strings, including the RFC 7807 problem-details type, each used exactly as written
 * under its constant name.
 */
namespace WelveLia.Common
{
    public class MimeTypeConstants
    {
        public const string XLSX = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
        
		public const string DOCX = "application/msword";
		
		public const string CSV = "text/csv";

        public const string PDF = "application/pdf"; // .pdf

        public const string ZIP = "application/pmm"; // .zip

        // RFC 7807 Problem Details
        public const string PROBLEM = "application/problem+json";
    }
}
