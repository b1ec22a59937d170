/*
 * Stores a quality part saving as a per-unit amount and a quantity.
 */
using GraphQL;
using PELSATRA.Nucleus.Data.DTOs;
using System.ComponentModel.DataAnnotations.Schema;

namespace PELSATRA.Nucleus.Data.Models.Procurement
{
  [GraphQLObject]
  [GraphQLInputObject("QualityPartSavingInput")]
  public class QualityPartSaving : BaseModel
  {
    #region Properties
    public decimal SavingsAmount { get; set; }
    public decimal Quantity { get; set; }
    /// <summary>
    /// Recomputed on every read and summed by BusinessImpact; for example, 200 per unit * 3 units =
    /// 600.
    /// </summary>
    [NotMapped]
    public decimal QualityPartsSuppliedSavings => SavingsAmount * Quantity;
    #endregion
  }
}
