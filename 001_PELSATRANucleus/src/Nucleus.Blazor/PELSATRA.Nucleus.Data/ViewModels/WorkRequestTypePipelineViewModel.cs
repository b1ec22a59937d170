/*
 * Maps the pipeline for one work request type both ways through AutoMapper. It holds a list of
 * request update behaviors and a list of status update behaviors, and both lists start empty.
 */
using System.Collections.Generic;
using AutoMapper;
using PELSATRA.Nucleus.Data.Models;

namespace PELSATRA.Nucleus.Data.ViewModels
{
    [AutoMap(typeof(WorkRequestTypePipeline), ReverseMap = true)]
    public class WorkRequestTypePipelineViewModel : BaseViewModel
    {
		public int WorkRequestTypeId { get; set; }
        public ICollection<RequestUpdateBehaviorViewModel> RequestUpdateBehaviors { get; set; } = new List<RequestUpdateBehaviorViewModel>();
        public ICollection<StatusUpdateBehaviorViewModel> StatusUpdateBehaviors { get; set; } = new List<StatusUpdateBehaviorViewModel>();
    }
}
