/*
 * Maps a user both ways with User and with BaseUser through AutoMapper. The BaseUser mapping
 * converts through the User type, and the User mapping also covers types derived from User.
 */
using System;
using AutoMapper;
using AutoMapper.Configuration.Annotations;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Services;

namespace PELSATRA.Nucleus.Data.ViewModels
{

    [GraphQLObject]
    [AutoMap(typeof(BaseUser), ReverseMap = true, TypeConverter = typeof(User))]
    [AutoMap(typeof(User), ReverseMap = true, IncludeAllDerived = true)]
    public class UserViewModel : BaseViewModel, IUser
    {
        public DateTime CreatedOn { get; set; }
        public string DataKey { get; set; }
        public string Email { get; set; }
        public string EmployeeKey { get; set; }
        public string FirstName { get; set; }
        /// <summary>
        /// AutoMapper ignores this computed property. For LastName "B" and FirstName "A" it returns
        /// "B, A". Null parts become empty text, so two null parts give ", ".
        /// </summary>
        [Ignore]
        public string FullName => $"{LastName}, {FirstName}";
        public bool? IsArchived { get; set; }
        public bool? IsDisabled { get; set; }
        public string LastName { get; set; }
        public bool? ShouldCreateTimesheet { get; set; }
        public int StatusId { get; set; }
        public DateTime UpdatedOn { get; set; }
        public bool? IsDeleted { get; set; }
    }
}
