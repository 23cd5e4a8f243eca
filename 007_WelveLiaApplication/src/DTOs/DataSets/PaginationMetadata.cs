/*
 * Holds page number, page size, total record count and total page count for paging.
 */
namespace WelveLia.Application.DTOs.DataSets
{
    public class PaginationMetadata
    {
        public int PageNumber { get; set; }

        public int PageSize { get; set; }

        public int TotalRecords { get; set; }

        public int TotalPages { get; set; }
    }
}
