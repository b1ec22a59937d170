/*
 * Two billing modes: TimeAndMaterials is 0 and Fixed is 1 by default numbering.
 */
namespace PELSATRA.Nucleus.Data.Models;

public enum BillingType
{
    TimeAndMaterials,
    Fixed
}
