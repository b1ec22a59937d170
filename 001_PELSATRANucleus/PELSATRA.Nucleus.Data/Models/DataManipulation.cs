namespace PELSATRA.Nucleus.Data.Models;

/// <summary>One filtering or sorting step a GraphQL list query takes in its "manipulations" variable; the client's queries send none.</summary>
public class DataManipulation
{
}
