/*
 * Marks a field with the CompanyFeatures value it is tied to; it can be applied to fields only.
 */
using System;
using PELSATRA.Nucleus.Authorization;

namespace PELSATRA.Nucleus;

[AttributeUsage(AttributeTargets.Field)]
public class LinkedToFeatureAttribute : Attribute
{
	public LinkedToFeatureAttribute(CompanyFeatures features)
	{
		Features = features;
	}
	public CompanyFeatures Features { get; private set; }
}
