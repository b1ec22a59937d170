using AutoMapper;
using PELSATRA.Nucleus.Client.UI.Models;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Client.UI.Mapping;

/// <summary>
/// The maps the client's pages use beyond those the data library declares with [AutoMap]: a message typed in a
/// message area to the message input of its record, a scheduled event to the scheduler's rows, the list and job
/// view models to the inputs the boards and the job page update with, and the copies the forms make of their own models.
/// </summary>
public class ClientMappingProfile : Profile
{
    public ClientMappingProfile()
    {
        CreateMap<MessageInput, WorkOrderMessageInput>();
        CreateMap<MessageInput, WorkOrderTaskMessageInput>();

        CreateMap<ScheduledEventViewModel, Event>()
            .ForMember(e => e.UserId, o => o.Ignore());

        CreateMap<WorkOrderViewModel, WorkOrderInput>();
        CreateMap<BatchRequestViewModel, BatchRequestInput>();
        CreateMap<BatchRequestUpdateViewModel, BatchRequestInput>();

        CreateMap<WorkOrderInput, WorkOrderInput>();
        CreateMap<WorkOrderTaskInput, WorkOrderTaskInput>();
        CreateMap<BatchRequestInput, BatchRequestInput>();
        CreateMap<WorkOrderTaskUpdateViewModel, WorkOrderTaskUpdateViewModel>();
    }
}
