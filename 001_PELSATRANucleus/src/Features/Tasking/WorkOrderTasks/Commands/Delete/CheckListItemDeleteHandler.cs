/*
 * Deletes one work order task checklist item by id through the unit of work and reports the result
 * as a service response. Handle finds the item, marks it for deletion, attaches a delete domain
 * event and then saves, so the event is on the entity when Save runs. An unknown id gives a
 * not-found response, and any exception is returned as a failure response instead of being thrown.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Commands;
using PELSATRA.Nucleus.Features.Generic.Notifications;
using PELSATRA.Nucleus.Utilities;
using PELSATRA.Repositories;

namespace PELSATRA.Nucleus.Features.Tasking.WorkOrderTasks.Commands.Delete
{
    internal class CheckListItemDeleteHandler :
        DeleteCommandHandler<WorkOrderTaskCheckListItem, WorkOrderTaskCheckListItemViewModel>
    {
        public CheckListItemDeleteHandler(IUnitOfWork unitOfWork, IMapper mapper, IZipper zipper, IHttpContextAccessor accessor, IApplicationDbContext context) 
            : base(unitOfWork, mapper, zipper, accessor, context)
        {
        }

        public override async Task<IServiceResponse<WorkOrderTaskCheckListItemViewModel>> Handle(
            DeleteCommand<WorkOrderTaskCheckListItemViewModel> command, 
            CancellationToken cancellationToken)
        {
            try
            {
                // FirstOrDefault runs synchronously against the repository's entity set and yields
                // null when no row has this id.
                WorkOrderTaskCheckListItem? item = _unitOfWork.Repository<WorkOrderTaskCheckListItem>().Entities
                    .FirstOrDefault(x => x.Id == command.Id);

                if(item != null)
                {
                    await _unitOfWork.Repository<WorkOrderTaskCheckListItem>().Delete(item);
                    
                    // The event carries the deleted entity itself, and the same in-memory instance
                    // is mapped for the response below, so the caller gets the values the item had
                    // before deletion.
                    item.AddDomainEvent(new DeleteEvent<WorkOrderTaskCheckListItem>(item));

                    await _unitOfWork.Save(cancellationToken);

                    return ServiceResponse<WorkOrderTaskCheckListItemViewModel>.Deleted<WorkOrderTaskCheckListItem>(_mapper.Map<WorkOrderTaskCheckListItemViewModel>(item));
                }
                return ServiceResponse<WorkOrderTaskCheckListItemViewModel>.NotFound<WorkOrderTaskCheckListItem>();
            }
            catch(Exception ex)
            {
                return ServiceResponse<WorkOrderTaskCheckListItemViewModel>.Failure(ex);
            }
        }
    }
}
