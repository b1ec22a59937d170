/*
 * Returns one page of work request type pipelines as view models. The tasking type service
 * supplies the full list, and AutoMapper's queryable projection maps it to view models. The
 * request's page number and page size select the page. Any exception becomes a failure response.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using MediatR;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Repositories;
using PELSATRA.Nucleus.Features.Generic.Queries;
using PELSATRA.Nucleus.Services.TaskingTypeService;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System;
using PELSATRA.Nucleus.Data;
using PELSATRA.Nucleus.Data.Models;

namespace PELSATRA.Nucleus.Features.Tasking.WorkRequestTypePipelines.Queries;

class GetWithPaginationHandler : GetWithPaginationQueryHandler<WorkRequestTypePipeline, WorkRequestTypePipelineViewModel>
{
    private readonly ITaskingTypeService _taskingTypeService;

    public GetWithPaginationHandler(IUnitOfWork unitOfWork, IMapper mapper, ITaskingTypeService taskingTypeService) : base(unitOfWork, mapper)
    {
        _taskingTypeService = taskingTypeService;
    }
    public override async Task<IServiceResponse<IEnumerable<WorkRequestTypePipelineViewModel>>> Handle(GetWithPaginationQuery<WorkRequestTypePipelineViewModel> request, CancellationToken cancellationToken)
    {
        try
        {
            // The full set of pipelines is fetched on every request; paging happens afterwards.
            var pipelines = await _taskingTypeService.GetRequestTypePipelines();
            // AsQueryable lets ProjectTo run over the fetched collection. A null PageSize is
            // passed as 0 through GetValueOrDefault. CurrentPage is passed unchanged.
            var pipelineViewModels = pipelines.AsQueryable().ProjectTo<WorkRequestTypePipelineViewModel>(_mapper.ConfigurationProvider).ToPaginatedList(request.CurrentPage, request.PageSize.GetValueOrDefault());
            
            // The paginated list is returned as the enumerable result.
            return ServiceResponse<IEnumerable<WorkRequestTypePipelineViewModel>>.Success(pipelineViewModels);
        }
        catch (Exception ex)
        {
            // Errors from the fetch, projection or paging become a failure response and are not
            // rethrown.
            return ServiceResponse<IEnumerable<WorkRequestTypePipelineViewModel>>.Failure(ex);
        }

        
    }
}
