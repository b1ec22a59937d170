/*
 * Pipeline rule saying who may edit a request while it has CurrentStatusId: owner, project
 * engineer or project manager.
 */
namespace PELSATRA.Nucleus.Data.Models
{
    [PELSATRA.EFCore.GraphQLObject]
    public class RequestUpdateBehavior
    {
        public int CurrentStatusId { get; set; }
        public bool OwnerCanEdit { get; set; }
        public bool ProjectEngineerCanEdit { get; set; }
        public bool ProjectManagerCanEdit { get; set; }
    }
}
