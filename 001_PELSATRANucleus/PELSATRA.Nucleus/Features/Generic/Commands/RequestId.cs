using System.Reflection;

namespace PELSATRA.Nucleus.Features.Generic.Commands;

/// <summary>The Id that a command's input carries for its model (every input names it Id).</summary>
internal static class RequestId
{
    private static PropertyInfo? Property<TRequest>() => typeof(TRequest).GetProperty(nameof(BaseModel.Id));

    public static bool Exists<TRequest>() => Property<TRequest>() != null;

    public static int Of<TRequest>(TRequest request) => Property<TRequest>()?.GetValue(request) as int? ?? 0;

    public static void Set<TRequest>(TRequest request, int id) => Property<TRequest>()!.SetValue(request, id);
}
