/*
 * Rules for moving a work request between statuses: whether tasks can be added or edits allowed,
 * which statuses are reachable from the current one, and whether a status change applies. The
 * method names keep the spelling Statues.
 */
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace PELSATRA.Nucleus.Services;

public interface IWorkRequestPipelineService
{
    ValueTask<bool> CanAddTask(int workOrderId);
    ValueTask<IEnumerable<WorkRequestTypeStatusViewModel>> GetAvailableWorkRequestStatues(int currentStatusId, int workRequestTypeId);
    ValueTask<IEnumerable<WorkRequestTypeStatusViewModel>> GetWorkRequestStatues();
    ValueTask<bool> CanEdit(int currentStatusId, WorkOrder workOrder);
    /// <summary>
    /// Decides a transition from the current and next status ids within one work request type.
    /// </summary>
    ValueTask<bool> ShouldUpdateStatus(int currentStatusId, int nextStatusId, int workRequestTypeId);
}
