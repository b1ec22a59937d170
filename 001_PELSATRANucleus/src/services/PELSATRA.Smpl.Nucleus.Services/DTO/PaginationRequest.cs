/*
 * Paging request: CurrentPage plus optional PageSize and PagePadding; ModelService sends a missing
 * size as 0.
 */
namespace PELSATRA.Nucleus.Services
{
    public class PaginationRequest : ModelRequest, IPagenationRequest
    {
        public int CurrentPage { get; set; }
        public int? PagePadding { get; set; }
        public int? PageSize { get; set; }
    }
}
