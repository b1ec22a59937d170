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
    /// DTO for <see cref="WorkOrderTaskTag" />
    /// </summary>
    [AutoMap(typeof(TagInput), ReverseMap = true)]
    [AutoMap(typeof(WorkOrderTaskTag), ReverseMap = true)]
    [AutoMap(typeof(ViewModels.WorkOrderTaskTagViewModel), ReverseMap = true)]
    public record WorkOrderTaskTagInput : TagInput, IEquatable<WorkOrderTaskTagInput>
    {
    }
}
