/*
 * Base for email requests; the recipient list starts empty rather than null.
 */
namespace PELSATRA.Nucleus.Services
{
    public class EmailServiceRequest
    {
        public IEnumerable<string> ToAddresses { get; set; } = Enumerable.Empty<string>();
    }
}
