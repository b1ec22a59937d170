/*
 * Updates an existing checklist item from its input DTO. Handle loads the stored item by the
 * request id and then finds the same id again through the repository's entity set. It copies the
 * input onto that entity, attaches an update event that carries two entities, and saves. It
 * returns the updated item as a view model. If either lookup gives null the response is not-found,
 * and any exception becomes a failure response.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using NLog;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Commands;
using PELSATRA.Nucleus.Features.Generic.Notifications;
using PELSATRA.Nucleus.Utilities;
using PELSATRA.Repositories;

namespace PELSATRA.Nucleus.Features.Tasking.WorkOrderTasks.Commands.Update
{
    internal class CheckListItemUpdateHandler :
        UpdateCommandHandler<WorkOrderTaskCheckListItem, WorkOrderTaskCheckListItemInput, WorkOrderTaskCheckListItemViewModel>
    {
        public CheckListItemUpdateHandler(IUnitOfWork unitOfWork, IMapper mapper, IZipper zipper, IHttpContextAccessor accessor, IApplicationDbContext context) : base(unitOfWork, mapper, zipper, accessor, context)
        {
        }

        public override async Task<IServiceResponse<WorkOrderTaskCheckListItemViewModel>> Handle(UpdateCommand<WorkOrderTaskCheckListItemInput, WorkOrderTaskCheckListItemViewModel> command, CancellationToken cancellationToken)
        {
            try
            {
                WorkOrderTaskCheckListItemInput request = command.Value;
                WorkOrderTaskCheckListItem oldItemRef = await _unitOfWork.Repository<WorkOrderTaskCheckListItem>().GetById(request.Id, true);

                WorkOrderTaskCheckListItem? item = _unitOfWork.Repository<WorkOrderTaskCheckListItem>().Entities
                    .FirstOrDefault(x => x.Id == oldItemRef.Id);

                if (oldItemRef != null && item != null)
                {
                    // oldItem is a fresh entity mapped from the request, so it holds the incoming
                    // values, not the stored ones. It and oldItemRef are the two entities handed
                    // to the update event.
                    WorkOrderTaskCheckListItem oldItem = _mapper.Map<WorkOrderTaskCheckListItem>(request);

                    // The two-argument Map overload writes the request's values onto the existing
                    // instance from Entities, so the save below persists them on that object.
                    _mapper.Map(request, item);
                    
                    item?.AddDomainEvent(new UpdateEvent<WorkOrderTaskCheckListItem>(oldItemRef, oldItem));
                    
                    await _unitOfWork.Save(cancellationToken);

                    // The response maps the same instance that was just changed, so it reflects
                    // the request's values after the save.
                    return ServiceResponse<WorkOrderTaskCheckListItemViewModel>.Updated<WorkOrderTaskCheckListItem>(_mapper.Map<WorkOrderTaskCheckListItemViewModel>(item));
                }
                return ServiceResponse<WorkOrderTaskCheckListItemViewModel>.NotFound<WorkOrderTaskCheckListItem>();
            }
            catch (Exception ex)
            {
                return ServiceResponse<WorkOrderTaskCheckListItemViewModel>.Failure(ex);
            }
        }
    }
}
