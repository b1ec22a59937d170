/*
 * Lists four purchase order types, each a display name paired with a fixed id from 1 to 4.
 */
namespace PELSATRA.Nucleus.Data.Models.Constants
{
  public class PurchaseOrderTypeConstants
  {
    public const string RD = "R&D";
    public const int RDId = 1;

    public const string Production = "Production";
    public const int ProductionId = 2;

    public const string Opex = "Opex";
    public const int OpexId = 3;

    public const string AM = "AM";
    public const int AMId = 4;
  }
}
