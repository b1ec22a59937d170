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
        RuleFor(c => typeof(TRequest).GetProperty(nameof(BaseModel.Id))!.GetValue(c.Value))
            .Must(id => id is int value && value > 0)
            .WithName(nameof(BaseModel.Id))
            .WithMessage("An update needs the Id of the item.")
            .When(c => c.Value != null && typeof(TRequest).GetProperty(nameof(BaseModel.Id)) != null);
    }
}

public class DeleteValidator<TResponse> : AbstractValidator<DeleteCommand<TResponse>>
{
    public DeleteValidator()
    {
        RuleFor(c => c.Id).GreaterThan(0);
    }
}
