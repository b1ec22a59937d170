/*
 * Applies an update command to a stored work order and returns the updated view model. Handle
 * reads the record twice: an untracked snapshot for the before-state and a tracked instance to
 * change. It maps the input onto the tracked copy and replaces its assignee and file collections
 * from the input's ids. It then raises an UpdateEvent carrying both states, saves, and calls
 * UpdateZipFiles. A missing record yields NotFound, and any exception is returned as a Failure
 * response instead of propagating.
 */
using AutoMapper;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Features.Generic.Commands;
using PELSATRA.Nucleus.Features.Generic.Notifications;
using PELSATRA.Nucleus.Services.TaskingTypeService;
using PELSATRA.Nucleus.Utilities;
using PELSATRA.Repositories;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Http;

namespace PELSATRA.Nucleus.Features.Tasking.WorkOrders.Commands.Update
{
    internal class UpdateHandler : UpdateCommandHandler<WorkOrder, WorkOrderInput, WorkOrderViewModel>
    {
        private readonly ITaskingTypeService _taskingTypeService;

        public UpdateHandler(IUnitOfWork unitOfWork,
                           IMapper mapper,
                           IZipper zipper,
                           IHttpContextAccessor accessor,
                           ITaskingTypeService taskingTypeService,
                           IApplicationDbContext context)
            : base(unitOfWork, mapper, zipper, accessor, context)
        {
            _taskingTypeService = taskingTypeService;
        }

        public override async Task<IServiceResponse<WorkOrderViewModel>> Handle(UpdateCommand<WorkOrderInput, WorkOrderViewModel> command, CancellationToken cancellationToken)
        {
            try
            {
                var request = command.Value;
                // AsNoTracking returns an instance separate from the tracked one loaded next, so
                // the mapping below cannot alter the before-state handed to UpdateEvent.
                var oldItem = _unitOfWork.Repository<WorkOrder>().Entities.AsNoTracking().FirstOrDefault(x => x.Id == request.Id);
                var item = _unitOfWork.Repository<WorkOrder>().Entities.AsTracking().FirstOrDefault(x => x.Id == request.Id);

                if (oldItem != null && item != null)
                {
                    _mapper.Map<WorkOrder>(request);
                    _mapper.Map(request, item);

                    await UpdateAssignees(item, request);
                    await UpdateFiles(item, request);

                    // Domain Events
                    item?.AddDomainEvent(new UpdateEvent<WorkOrder>(oldItem, item));

                    // If the save throws, UpdateZipFiles is not reached and the catch below turns
                    // the exception into a Failure response.
                    await _unitOfWork.Save(cancellationToken);
                    UpdateZipFiles(item);
                    return ServiceResponse<WorkOrderViewModel>.Updated(_mapper.Map<WorkOrderViewModel>(item));
                }

                return ServiceResponse<WorkOrderViewModel>.NotFound<WorkOrder>();
            }
            catch (Exception ex)
            {
                return ServiceResponse<WorkOrderViewModel>.Failure(ex);
            }
        }

        private async ValueTask UpdateAssignees(WorkOrder model, WorkOrderInput request)
        {
            // The collection is replaced, not merged, and ids with no matching user are dropped.
            // For example, AssigneesIds [3, 7] with no user 7 leaves only user 3, and an empty
            // list clears all assignees.
            var assignees = await _unitOfWork.Repository<User>()
                .Entities
                .Where(u => request.AssigneesIds.Contains(u.Id))
                .ToListAsync();

            model.Assignees = assignees;

        }
        private async ValueTask UpdateFiles(WorkOrder model, WorkOrderInput request)
        {

            // Every HubFile row is loaded and then filtered in memory against the ids in
            // request.Files. As with assignees, unmatched ids are ignored and the result replaces
            // model.Files.
            var attachmentFiles = await _unitOfWork.Repository<HubFile>()
               .Entities
               .ToListAsync();

            attachmentFiles = attachmentFiles.Where(t => request.Files.Any(rf => rf.Id.Equals(t.Id))).ToList();

            model.Files = attachmentFiles;

        }
    }
}
