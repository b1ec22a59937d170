using System.Linq.Expressions;
using AutoMapper;
using System;
using Newtonsoft.Json;
using AutoMapper.Configuration.Annotations;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using PELSATRA.Nucleus.Data.Models.Documents;
using PELSATRA.Nucleus.Data.Serializers;
using PELSATRA.Nucleus.Data.Constraints;
using PELSATRA.Core.EntityFramework.Constraints;
using PELSATRA.Nucleus.Data.Constants;
using PELSATRA.Core.EntityFramework.Data.General.DTOs;
using PELSATRA.Core.Documents;
using PELSATRA.Core.JSON.Constraints;
using PELSATRA.Nucleus.Data.AutoMapper;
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
