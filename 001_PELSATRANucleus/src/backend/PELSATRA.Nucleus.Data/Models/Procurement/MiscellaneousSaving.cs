/*
 * Stores one free-form saving as an amount with a description; BusinessImpact adds each
 * SavingsAmount to its total unchanged.
 */
using GraphQL;
using PELSATRA.Nucleus.Data.DTOs;
using System.ComponentModel.DataAnnotations.Schema;

namespace PELSATRA.Nucleus.Data.Models.Procurement
{
  [GraphQLObject]
  [GraphQLInputObject("MiscellaneousSavingInput")]
  public class MiscellaneousSaving : BaseModel
  {
    #region Properties
    public decimal SavingsAmount { get; set; }
    public string Description { get; set; }
    #endregion
  }
}
