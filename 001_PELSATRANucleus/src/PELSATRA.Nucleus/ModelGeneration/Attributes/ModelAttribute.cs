/*
 * Records a class's create-input, update-input and response types; the two-type constructor reuses
 * the request type for both inputs. It allows one per class and is not inherited.
 */
using System;

namespace PELSATRA.Nucleus;

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public class ModelAttribute : Attribute
{
	public ModelAttribute(Type request, Type response) : this(request, request, response)
	{

	}

	public ModelAttribute(Type createInput, Type updateInput, Type response)
	{
		CreateInput = createInput;
		Response = response;
		UpdateInput = updateInput;
	}

	public Type CreateInput { get; set; }
	public Type? Response { get; set; }
	public Type UpdateInput { get; set; }
}
