/*
 * Defines the application user entity, exposed through GraphQL and a generated controller at
 * api/User. Deletion is gated by the AccessAll permission, and a unique index on Email stops two
 * users from sharing an address.
 */
using GraphQL;
using Microsoft.EntityFrameworkCore;
using PELSATRA.EFCore.Attributes.Relationships;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.Models.Scheduling;
using PELSATRA.Nucleus.Data.ViewModels;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations.Schema;

namespace PELSATRA.Nucleus.Data.Models
{
    [GraphQLObject]
    [GraphQLInputObject("UserInput")]
    [GenerateController("api/User", typeof(UserInput), typeof(UserViewModel))]
    [DeletePermission(Permission = "AccessAll")]
    [Index(nameof(Email), Name = "IX_Email", IsUnique = true)]
    public class User : BaseUser
    {
        #region Properties
        public string EmployeeKey { get; set; }
        /// <summary>
        /// Built on every read as LastName, a comma and a space, then FirstName, and never stored.
        /// </summary>
        public string FullName {
            get
            {
                return LastName + ", " + FirstName;
            }
        }
        /// <summary>
        /// The DefaultValue attributes mark the intended starting values: disabled, no timesheet
        /// creation and StatusId 30.
        /// </summary>
        [DefaultValue(true)]
        public bool? IsDisabled { get; set; }
        [DefaultValue(false)]
        public bool? ShouldCreateTimesheet { get; set; }
        [ForeignKey("StatusId")]
        public UserStatus Status { get; set; }
        [DefaultValue(30)]
        public int StatusId { get; set; }
        #endregion
        #region Sets
        public ICollection<WorkOrderTask> WorkOrderTasks { get; set; } = new List<WorkOrderTask>();
        public ICollection<WorkOrder> WorkOrders { get; set; } = new List<WorkOrder>();
        /// <summary>
        /// The inverse side of the many-to-many link declared on ScheduledEvent.
        /// </summary>
        public ICollection<ScheduledEvent> ScheduledEvents { get; set; } = new List<ScheduledEvent>();
        #endregion
    }
}
