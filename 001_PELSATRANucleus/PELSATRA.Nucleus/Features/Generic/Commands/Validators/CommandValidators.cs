/*
 * FluentValidation rules for the generic create, update and delete commands. Create and update
 * need an input. An update also needs a positive Id, read from the input by reflection through
 * RequestId. A delete needs a positive id.
 */
using FluentValidation;

namespace PELSATRA.Nucleus.Features.Generic.Commands.Validators;

public class CreateValidator<TRequest, TResponse> : AbstractValidator<CreateCommand<TRequest, TResponse>>
{
    public CreateValidator()
    {
        RuleFor(c => c.Value).NotNull();
    }
}

public class UpdateValidator<TRequest, TResponse> : AbstractValidator<UpdateCommand<TRequest, TResponse>>
{
    public UpdateValidator()
    {
        RuleFor(c => c.Value).NotNull();
        // The When guard skips this rule if Value is null, which NotNull already reports. It also
        // skips it if TRequest has no Id property; there RequestId.Of would give 0, and every
        // update would fail.
        RuleFor(c => RequestId.Of(c.Value))
            .GreaterThan(0)
            .WithName(nameof(BaseModel.Id))
            .WithMessage("An update needs the Id of the item.")
            .When(c => c.Value != null && RequestId.Exists<TRequest>());
    }
}

public class DeleteValidator<TResponse> : AbstractValidator<DeleteCommand<TResponse>>
{
    public DeleteValidator()
    {
        RuleFor(c => c.Id).GreaterThan(0);
    }
}
