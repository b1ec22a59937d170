/*
 * Abstract view model that adds a settable Name to its owner base.
 */
using PELSATRA.Nucleus.Data.Models;

namespace PELSATRA.Nucleus.Data.ViewModels
{
    [GraphQLObjectAttribute]
    public abstract class TagViewModel : BaseOwnerViewModel
    {
        /// <summary>
        /// Not initialized here, so Name stays null until assigned.
        /// </summary>
        public string Name { get; set; }
    }
}
