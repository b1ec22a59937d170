/*
 * Tags are auditable models with a required Name. The generic form adds the collection of tagged
 * models.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace PELSATRA.Nucleus.Data.Models;

public interface ITag : IAuditableModel
{
    [Required]
    public string Name { get; set; }
}

public interface ITag<TObj> : ITag
    where TObj : IModel
{
    public ICollection<TObj> Models { get; set; }
}
