/*
 * Holds a labor rate with regular and overtime amounts that apply from StartDate to EndDate. Name
 * defaults to an empty string.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace PELSATRA.Nucleus.Data.Models
{
    [GraphQLObject]
    public class LaborRate : BaseAuditableModel
    {
        [DefaultValue("")]
        public string Name { get; set; }
        [Required]
        public DateTime StartDate { get; set; }
        [Required]
        public DateTime EndDate { get; set; }
        [Required]
        public decimal Rate { get; set; }
        [Required]
        public decimal OvertimeRate { get; set; }
    }
}
