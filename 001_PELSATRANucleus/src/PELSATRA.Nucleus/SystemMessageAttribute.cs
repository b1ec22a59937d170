/*
 * Defines a parameterless attribute with no data, usable only as a presence marker.
 */
namespace PELSATRA.Nucleus;

public class SystemMessageAttribute : Attribute
{
    public SystemMessageAttribute() { }
}
