/*
 * Checks each request with every registered validator before its handler runs, and throws with the
 * combined failures instead of calling the handler.
 */
using FluentValidation;

namespace PELSATRA.Nucleus.Features.Generic.Behaviors;

/// <summary>Runs the request's validators before its handler; a failure stops the request with the validators' messages.</summary>
public class ValidationBehavior<TRequest, TResponse> : IPipelineBehavior<TRequest, TResponse> where TRequest : notnull
{
    private readonly IEnumerable<IValidator<TRequest>> _validators;

    public ValidationBehavior(IEnumerable<IValidator<TRequest>> validators) => _validators = validators;

    public async Task<TResponse> Handle(TRequest request, RequestHandlerDelegate<TResponse> next, CancellationToken cancellationToken)
    {
        // A request type with no validators passes straight to its handler.
        if (_validators.Any())
        {
            var context = new ValidationContext<TRequest>(request);
            // All validators run together on one context, so every message is collected rather
            // than stopping at the first failing validator.
            var results = await Task.WhenAll(_validators.Select(v => v.ValidateAsync(context, cancellationToken)));
            var failures = results.SelectMany(r => r.Errors).Where(f => f != null).ToList();
            if (failures.Count != 0)
            {
                throw new ValidationException(failures);
            }
        }

        return await next();
    }
}
