/*
 * Defines order payment methods, each as a display name, the company it belongs to and a fixed
 * integer id from 1 to 3.
 */
namespace PELSATRA.Nucleus.Data.Models.Constants
{
  public class OrderPaymentMethodConstants
  {
    public const string ViableACH = "Contoso ACH";
    /// <summary>
    /// CompanyType reuses the CompanyConstants name, so all three methods point to the same
    /// company, and renaming it there changes it here.
    /// </summary>
    public const string ViableACHCompanyType = CompanyConstants.Viable;
    public const int ViableACHId = 1;

    public const string ViableCheck = "Contoso Check";
    public const string ViableCheckCompanyType = CompanyConstants.Viable;
    public const int ViableCheckId = 2;

    public const string ViableVisa = "Contoso Visa";
    public const string ViableVisaCompanyType = CompanyConstants.Viable;
    public const int ViableVisaId = 3;
  }
}
