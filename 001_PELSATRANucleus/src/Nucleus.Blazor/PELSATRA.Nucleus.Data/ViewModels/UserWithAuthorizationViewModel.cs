/*
 * Pairs a user view with its permissions. Permissions defaults to an empty sequence rather than
 * null.
 */
using System.Collections.Generic;
using System.Linq;
using PELSATRA.Nucleus.Authorization;

namespace PELSATRA.Nucleus.Data.ViewModels
{
    [GraphQLObject]
    public class UserWithAuthorizationViewModel
    {
        public UserViewModel User { get; set; }
        public IEnumerable<Permissions> Permissions { get; set; } = Enumerable.Empty<Permissions>();
    }
}
