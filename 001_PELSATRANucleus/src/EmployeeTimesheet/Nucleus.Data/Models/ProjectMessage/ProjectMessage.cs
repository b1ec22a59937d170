/*
 * Stores messages attached to a project in the ProjectMessages table. Content, owner and the
 * required item link all come from BaseMessage<Project>.
 */
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace PELSATRA.Nucleus.Data.Models
{
    [GenerateController("api/ProjectMessage", typeof(ProjectMessageInput), typeof(MessageViewModel))]
    [GraphQLInputObject("ProjectMessageInput")]
    [GraphQLObject]
    [Table("ProjectMessages")]
    public class ProjectMessage : BaseMessage<Project>, IMessageModel<Project>
    {

    }
}
