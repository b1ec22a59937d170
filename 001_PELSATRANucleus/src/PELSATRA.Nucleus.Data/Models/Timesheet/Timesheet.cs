/*
 * Timesheet entity for one owner and pay period, holding its time records and messages, a status
 * and a submission time. Deleting a timesheet cascades to its records and messages, and
 * IsRetroPay, Messages and Records are marked UpdateNotAllowed. Creates and updates use separate
 * input types on api/Timesheet, and deletes need AccessAll.
 */
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.EFCore;
using System;
using PELSATRA.Nucleus.Authorization;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PELSATRA.Nucleus.Data.Models
{
    [GraphQLObject]
    [GraphQLInputObject("TimesheetInput")]
    [GenerateController("api/Timesheet", typeof(TimesheetCreateInput), typeof(TimesheetUpdateInput), typeof(TimesheetViewModel))]
    [DeletePermission(Permission = nameof(AppPermission.AccessAll))]
    [HasManyWithOne(typeof(TimesheetRecord), nameof(Records), associatedFields: nameof(TimesheetRecord.Timesheet), relationship: Relationship.OneToMany, deleteBehavior: DeleteBehavior.Cascade)]
    [HasManyWithOne(typeof(TimesheetMessage), nameof(Messages), associatedFields: nameof(TimesheetMessage.Item), relationship: Relationship.OneToMany, deleteBehavior: DeleteBehavior.Cascade)]
    public class Timesheet : BaseOwnerModel, IBottomLevelDataKey
    {
        /// <summary>
        /// Defaults to false and is marked UpdateNotAllowed, so its value is set when the timesheet
        /// is created.
        /// </summary>
        [UpdateNotAllowed]
        [System.ComponentModel.DefaultValue(false)]
        public bool? IsRetroPay { get; set; }
        [ForeignKey("OwnerId")]
        public User Owner { get; set; }

        [Required]
        public DateTime PayPeriodEndDate { get; set; }
        [Required]
        public DateTime PayPeriodStartDate { get; set; }
        [ForeignKey("StatusId")]
        public TimesheetStatus Status { get; set; }

        [System.ComponentModel.DefaultValue(HubStatus.Active)]
        public int StatusId { get; set; }

        public DateTime? SubmittedOn { get; set; }
        [ForeignKey("UpdatedById")]
        public User UpdatedBy { get; set; }
        /// <summary>
        /// Written only through SetBottomLevelDataKey because the setter is private, kept out of
        /// the GraphQL schema, and limited to 64 characters.
        /// </summary>
        [NoGraphQLField]
        [MaxLength(64)]
        public string DataKey { get; private set; }
        /// <summary>
        /// Implements IBottomLevelDataKey; a null key is stored as an empty string, so DataKey is
        /// never null after this call.
        /// </summary>
        public void SetBottomLevelDataKey(string key)
        {
            DataKey = key ?? "";
        }

        [UpdateNotAllowed]
        public ICollection<TimesheetMessage> Messages { get; set; } = new List<TimesheetMessage>();
        [UpdateNotAllowed]
        public ICollection<TimesheetRecord> Records { get; set; } = new List<TimesheetRecord>();
    }
}
