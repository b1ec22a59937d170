/*
 * Repeats the two company name strings as literals, not linked to CompanyConstants.
 */
namespace PELSATRA.Nucleus.Data.Models.Constants
{
  public class ProjectConstants
  {
    public const string Siemens = "Siemens";
    public const string Viable = "Contoso";
  }
}
