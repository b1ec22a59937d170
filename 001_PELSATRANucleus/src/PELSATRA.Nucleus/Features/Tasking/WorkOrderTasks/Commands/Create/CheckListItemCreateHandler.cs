/*
 * Creates a checklist item for a work order task from its input DTO. Handle maps the input to an
 * entity, adds it through the repository, attaches a create domain event and saves. It then reads
 * the stored row back by the entity's id and returns that row, mapped to a view model, as a
 * created response. Any exception along the way becomes a failure response.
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

namespace PELSATRA.Nucleus.Features.Tasking.WorkOrderTasks.Commands.Create
{
    internal class CheckListItemCreateHandler : 
        CreateCommandHandler<WorkOrderTaskCheckListItem, WorkOrderTaskCheckListItemInput, WorkOrderTaskCheckListItemViewModel>
    {
        private readonly ILogger _logger = LogManager.GetCurrentClassLogger();

        public CheckListItemCreateHandler(
            IUnitOfWork unitOfWork, 
            IMapper mapper, 
            IZipper zipper,
            IHttpContextAccessor accessor,
            IApplicationDbContext context) 
            : base(unitOfWork, mapper, zipper, accessor, context)
        {
        }

        public override async Task<IServiceResponse<WorkOrderTaskCheckListItemViewModel>> Handle(CreateCommand<WorkOrderTaskCheckListItemInput, WorkOrderTaskCheckListItemViewModel> command, CancellationToken cancellationToken)
        {
            try
            {
                WorkOrderTaskCheckListItemInput request = command.Value;

                WorkOrderTaskCheckListItem entity = this._mapper.Map<WorkOrderTaskCheckListItem>(request);

                await _unitOfWork.Repository<WorkOrderTaskCheckListItem>().Add(entity);

                // The event is added after Add and before Save, so it is on the entity when the
                // save runs.
                entity.AddDomainEvent(new CreateEvent<WorkOrderTaskCheckListItem>(entity));

                await _unitOfWork.Save(cancellationToken);

                // The re-query relies on entity.Id being set once Save returns. The response is
                // built from the row read back rather than from the mapped input, so it shows the
                // values as stored.
                var item = _unitOfWork.Repository<WorkOrderTaskCheckListItem>().Entities.FirstOrDefault(x => x.Id == entity.Id);

                return ServiceResponse<WorkOrderTaskCheckListItemViewModel>.Created<WorkOrderTaskCheckListItem>(_mapper.Map<WorkOrderTaskCheckListItemViewModel>(item));
            }
            catch (Exception ex)
            {
                return ServiceResponse<WorkOrderTaskCheckListItemViewModel>.Failure(ex);
            }
        }
    }
}
