/*
 * Input contract whose only member is a settable Name string.
 */
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Utilities;

namespace PELSATRA.Nucleus.Data.DTOs;

public interface ITagInput 
{
    string Name { get; set; }
}
