/*
 * One shared view model, holding only a Name beyond BaseViewModel, is the two-way mapping target
 * for seven status entity types and is exposed as a GraphQL object.
 */
using AutoMapper;
using PELSATRA.Nucleus.Data.Models;

namespace PELSATRA.Nucleus.Data.ViewModels
{
    [GraphQLObjectAttribute]
    [AutoMapAttribute(typeof(OrderStatus), ReverseMap = true)]
    [AutoMapAttribute(typeof(ProjectRecordStatus), ReverseMap = true)]
    [AutoMapAttribute(typeof(ProjectStatus), ReverseMap = true)]
    [AutoMapAttribute(typeof(ShipmentStatus), ReverseMap = true)]
    [AutoMapAttribute(typeof(TimesheetStatus), ReverseMap = true)]
    [AutoMapAttribute(typeof(UserStatus), ReverseMap = true)]
    [AutoMapAttribute(typeof(WorkOrderStatus), ReverseMap = true)]
    public class StatusViewModel : BaseViewModel
    {
        public string Name { get; set; }
    }
}
