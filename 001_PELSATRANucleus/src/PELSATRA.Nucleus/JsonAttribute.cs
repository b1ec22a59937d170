/*
 * Parameterless marker attribute with no data, usable on any target.
 */
using System;

namespace PELSATRA.Nucleus;

public class JsonAttribute : Attribute
{
    public JsonAttribute() { }
}
