/*
 * Defines a parameterless attribute with no members, so only its presence on a target can carry
 * meaning.
 */
using System;
using PELSATRA.Nucleus.Authorization;

namespace PELSATRA.Nucleus;

public class NoQueryFilterNeeded : Attribute
{
	public NoQueryFilterNeeded() { }
}
