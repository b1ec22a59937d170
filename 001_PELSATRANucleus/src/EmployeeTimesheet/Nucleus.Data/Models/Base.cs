/*
 * Gives message entities a common base. BaseMessage holds the text content, which starts as an
 * empty string, and an optional owning user. BaseMessage<TObj> adds a non-nullable ItemId that
 * ties each message to the one record it belongs to.
 */
using System.ComponentModel.DataAnnotations.Schema;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;

namespace PELSATRA.Nucleus.Data.Models
{
    public abstract class BaseMessage : BaseAuditableModel, IMessageModel
    {
        public string Content { get; set; } = "";
        [ForeignKey("OwnerId")]
        public User Owner { get; set; }
        public int? OwnerId { get; set; }
    }

    public abstract class BaseMessage<TObj> : BaseMessage
        where TObj : BaseModel
    {
        [ForeignKey("ItemId")]
        public TObj Item { get; set; }
        public int ItemId { get; set; }
    }
}
