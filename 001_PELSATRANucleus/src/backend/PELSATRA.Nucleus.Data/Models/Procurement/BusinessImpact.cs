/*
 * Models a procurement business impact record and works out its savings. Rates, hours, outage days
 * and the efficiency flag are stored. The savings properties are NotMapped and are recomputed on
 * every read from the current values and both child collections.
 */
using GraphQL;
using PELSATRA.Nucleus.Data.DTOs;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations.Schema;

namespace PELSATRA.Nucleus.Data.Models.Procurement
{
  [GraphQLObject]
  [GraphQLInputObject("BusinessImpactInput")]
  public class BusinessImpact : BaseModel
  {
    private const int OutageDaysSavings = 50000;
    private const int EfficiencySavings = 15000;
    #region Properties
    public decimal ExternalHourlyRate { get; set; }
    public decimal PELSATRAHourlyRate { get; set; }
    public decimal HoursWorked { get; set; }
    public decimal OutageDays { get; set; }
    public bool HasPELSATRAEfficiencySavings { get; set; }
    [NotMapped]
    public decimal HourDifferentialSavings
    {
      get
      {
        // With no positive external rate this gives zero. Otherwise, for example, (100 - 60) * 10
        // hours = 400; a higher internal rate makes the result negative.
        if (ExternalHourlyRate <= decimal.Zero) return decimal.Zero;

        return (ExternalHourlyRate - PELSATRAHourlyRate) * HoursWorked;
      }
    }
    [NotMapped]
    public decimal OutageTimeSavings {
      get 
      {
        // Each outage day counts 50000, so 2.5 days gives 125000.
        return OutageDays * OutageDaysSavings;
      } 
    }
    [NotMapped]
    public decimal TotalBusinessImpactSavings
    {
      get 
      {
        return GetTotalBusinessImpactSavings();
      }
    }
    #endregion
    #region Methods
    private decimal GetTotalBusinessImpactSavings()
    {
      // Both collections start as empty lists, so their sums are zero until items are added.
      var total = HourDifferentialSavings + OutageTimeSavings + QualityPartSavings.Sum(x => x.QualityPartsSuppliedSavings) + MiscSavings.Sum(x => x.SavingsAmount);

      // The flag adds a flat 15000 on top of the computed savings.
      if (this.HasPELSATRAEfficiencySavings) total += EfficiencySavings;

      return total;
    }
    #endregion
    #region Sets
    public ICollection<MiscellaneousSaving> MiscSavings { get; set; } = new List<MiscellaneousSaving>();
    public ICollection<QualityPartSaving> QualityPartSavings { get; set; } = new List<QualityPartSaving>();
    #endregion
  }
}
