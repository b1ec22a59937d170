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
    /// DTO for <see cref="WorkOrderTag" />
    /// </summary>
    [AutoMap(typeof(TagInput), ReverseMap = true)]
    [AutoMap(typeof(WorkOrderTag), ReverseMap = true)]
    [AutoMap(typeof(ViewModels.WorkOrderTagViewModel), ReverseMap = true)]
    public record WorkOrderTagInput : TagInput, IEquatable<WorkOrderTagInput>
    {
    }
}
