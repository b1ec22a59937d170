/*
 * Models a link from a predecessor record to a successor record of the same type, and both ids are
 * required. The abstract root lists its two concrete subtypes under a DependencyType
 * discriminator, so both kinds of link share one hierarchy.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using PELSATRA.EFCore;

namespace PELSATRA.Nucleus.Data.Models
{
    [Discriminator("DependencyType", new Type[] { typeof(WorkOrderDependency), typeof(WorkOrderTaskDependency) })]
    public abstract class Dependency : BaseAuditableModel
    {
    }

    public abstract class Dependency<TObj> : Dependency
        where TObj : BaseModel
    {
        [ForeignKey("PredecessorId")]
        public TObj Predecessor { get; set; }
        [Column("PredecessorId")]
        public int PredecessorId { get; set; }
        [ForeignKey("SuccessorId")]
        public TObj Successor { get; set; }
        [Column("SuccessorId")]
        public int SuccessorId { get; set; }
    }

}
