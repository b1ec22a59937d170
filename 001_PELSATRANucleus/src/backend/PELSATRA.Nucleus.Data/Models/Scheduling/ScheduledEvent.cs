/*
 * Defines a scheduled event entity tied to one project, exposed through GraphQL and a generated
 * controller at api/ScheduledEvent. The class attributes declare a many-to-many link with User
 * through Users and ScheduledEvents, and a one-to-many link to ScheduledEventMessage through
 * Messages and Item, both cascading on delete.
 */
using GraphQL;
using Newtonsoft.Json.Serialization;
using PELSATRA.EFCore;
using PELSATRA.EFCore.Attributes.Relationships;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PELSATRA.Nucleus.Data.Models.Scheduling
{
    [GraphQLObject]
    [GraphQLInputObject("ScheduledEventInput")]
    [GenerateController("api/ScheduledEvent", typeof(ScheduledEventInput), typeof(ScheduledEventViewModel))]
    [HasManyWithMany(typeof(User), "Users", "ScheduledEvents", Relationship.ManyToMany, DeleteBehavior.Cascade)]
    [HasManyWithOne(typeof(ScheduledEventMessage), "Messages", "Item", Relationship.OneToMany, DeleteBehavior.Cascade)]
    public sealed class ScheduledEvent : BaseAuditableModel
    {
        #region Relationships
        /// <summary>
        /// These two collections are the navigation sides of the relationships declared on the
        /// class, and they start empty.
        /// </summary>
        public ICollection<User> Users { get; set; } = new List<User>();
        public ICollection<ScheduledEventMessage> Messages { get; set; } = new List<ScheduledEventMessage>();
        #endregion
        #region Properties
        [Required]
        public DateTime Start { get; set; }
        [Required]
        public DateTime End { get; set; }
        public decimal Hours { get; set; }
        /// <summary>
        /// ProjectId is required, so every event must name a project, and Project is loaded through
        /// that key.
        /// </summary>
        [ForeignKey("ProjectId")]
        public Project Project { get; set; }
        [Required]
        public int ProjectId { get; set; }
        public bool Approved { get; set; }
        public bool IncludeWeekends { get; set; }
        #endregion
    }
}
