/*
 * Request pairing one user email with a set of role names.
 */
namespace PELSATRA.Nucleus.Services
{
    public class RolesRequest : IServiceRequest
    {
        public string Email { get; set; }
        public IEnumerable<string> RoleNames { get; set; }
    }
}
