/*
 * FluentValidation rules for the by-id and paged queries: ids and pages must be positive.
 */
using FluentValidation;

namespace PELSATRA.Nucleus.Features.Generic.Queries.Validators;

public class GetByIdValidator<TResponse> : AbstractValidator<GetByIdQuery<TResponse>>
{
    public GetByIdValidator()
    {
        RuleFor(q => q.Id).GreaterThan(0);
    }
}

public class GetWithPaginationValidator<TResponse> : AbstractValidator<GetWithPaginationQuery<TResponse>>
{
    public GetWithPaginationValidator()
    {
        RuleFor(q => q.CurrentPage).GreaterThan(0);
        // PageSize may be left null, because the handler then uses 10 rows per page.
        RuleFor(q => q.PageSize).GreaterThan(0).When(q => q.PageSize.HasValue);
    }
}
