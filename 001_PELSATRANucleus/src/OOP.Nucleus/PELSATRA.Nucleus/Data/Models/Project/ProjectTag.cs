/*
 * Tag entity for projects, stored in table ProjectTags and exposed via GraphQL and api/ProjectTag;
 * its name and tagged projects come from BaseTag<Project>.
 */
using PELSATRA.EFCore;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Data.ViewModels;
using System.ComponentModel.DataAnnotations.Schema;

namespace PELSATRA.Nucleus.Data.Models
{
    [GraphQLObject]
    [GraphQLInputObject(nameof(ProjectTagInput))]
    [GenerateController("api/ProjectTag", typeof(ProjectTagInput), typeof(ProjectTagViewModel))]
    [Table("ProjectTags")]
    public class ProjectTag : BaseTag<Project>
    {

    }
}
