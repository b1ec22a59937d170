using System.Linq.Expressions;
using AutoMapper;
using System;
using Newtonsoft.Json;
using AutoMapper.Configuration.Annotations;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using PELSATRA.Nucleus.Data.Models;
namespace PELSATRA.Nucleus.Data.DTOs
{
    /// <summary>
    /// DTO for <see cref="ProjectTag" />
    /// </summary>
    [AutoMap(typeof(TagInput), ReverseMap = true)]
    [AutoMap(typeof(ProjectTag), ReverseMap = true)]
    [AutoMap(typeof(ViewModels.ProjectTagViewModel), ReverseMap = true)]
    public record ProjectTagInput : TagInput, IEquatable<ProjectTagInput>
    {
    }
}
