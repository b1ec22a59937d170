/*
 * Extends ModelAttribute with a route string and can be applied several times to one class. Its
 * three-argument constructor passes one request type as both create and update input.
 */
namespace PELSATRA.Nucleus;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public class GenerateControllerAttribute : ModelAttribute
{
    public GenerateControllerAttribute(string route, Type request, Type response) : this(route, request, request, response)
    {

    }

    public GenerateControllerAttribute(string route, Type createInput, Type updateInput, Type response) : base(createInput, updateInput, response)
    {
        Route = route;
    }

    public string Route { get; set; }
}
