/*
 * Shared base for tag entities: BaseTag adds a required Name to an auditable model, and
 * BaseTag<TObj> adds the collection of models carrying the tag.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace PELSATRA.Nucleus.Data.Models
{
    public abstract class BaseTag : BaseAuditableModel, ITag
    {        
        [Required]
        public string Name { get; set; }
    }

    public abstract class BaseTag<TObj> : BaseTag where TObj : IModel
    {        
        public ICollection<TObj> Models { get; set; } = new List<TObj>();
    }
}
