/*
 * Lists four purchasing types, each with a display name, a fixed id from 1 to 4 and the
 * CompanyConstants name of its company.
 */
namespace PELSATRA.Nucleus.Data.Models.Constants
{
  public class PurchasingTypeConstants
  {
    public const string MyMall = "MyMall";
    /// <summary>
    /// Three of the four types, all except Viable, share this same company name.
    /// </summary>
    public const string MyMallCompanyType = CompanyConstants.Siemens;
    public const int MyMallId = 1;

    public const string BlanketPO = "Blanket PO";
    public const string BlanketPOCompanyType = CompanyConstants.Siemens;
    public const int BlanketPOId = 2;

    public const string Viable = "Contoso";
    public const string ViableCompanyType = CompanyConstants.Viable;
    public const int ViableId = 3;

    public const string NewSiemensPO = "New Siemens PO";
    public const string NewSiemensPOCompanyType = CompanyConstants.Siemens;
    public const int NewSiemensPOId = 4;
  }
}
