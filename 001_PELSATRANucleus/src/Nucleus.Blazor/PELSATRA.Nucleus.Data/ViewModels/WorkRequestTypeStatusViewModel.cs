/*
 * Maps a status within a work request type both ways through AutoMapper. Equality and hashing use
 * only StatusId.
 */
using System;
using AutoMapper;
using PELSATRA.Nucleus.Data.Models;

namespace PELSATRA.Nucleus.Data.ViewModels
{
    [AutoMap(typeof(WorkRequestTypeStatus), ReverseMap = true)]
    public class WorkRequestTypeStatusViewModel : BaseViewModel
    {
        public string Name { get; set; }
        public int StatusId { get; set; }
        public int WorkRequestTypeId { get; set; }

        /// <summary>
        /// Two view models are equal when their StatusId values match, and Name plays no part. A
        /// boxed int also matches, so a view with StatusId 4 equals 4. Any other object falls
        /// through to int.Equals, which returns false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is WorkRequestTypeStatusViewModel viewModel)
            {
                return viewModel.StatusId == StatusId;
            }

            if (obj is int id)
            {
                return id == StatusId;
            }

            return StatusId.Equals(obj);
        }

        public override int GetHashCode()
        {
            return StatusId.GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
