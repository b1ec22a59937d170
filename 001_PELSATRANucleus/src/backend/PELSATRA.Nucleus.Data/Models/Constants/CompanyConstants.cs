/*
 * Pairs each company name string with a fixed integer id.
 */
namespace PELSATRA.Nucleus.Data.Models.Constants
{
  public class CompanyConstants
  {
    public const string Viable = "Contoso";
    public const int ViableId = 1;

    public const string Siemens = "Siemens";
    public const int SiemensId = 2;
  }
}
