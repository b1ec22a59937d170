/*
 * Named status belonging to a work request type, pairing a StatusId with a Name; a plain BaseModel
 * exposed via GraphQL and api/WorkRequestTypeStatus.
 */
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.EFCore;

namespace PELSATRA.Nucleus.Data.Models
{
    [GraphQLObject]
    [GenerateController("api/WorkRequestTypeStatus", typeof(WorkRequestTypeStatusInput), typeof(WorkRequestTypeStatusViewModel))]
    public class WorkRequestTypeStatus : BaseModel
    {        
        public string Name { get; set; }
        public int StatusId { get; set; }
        public int WorkRequestTypeId { get; set; }
    }
}
