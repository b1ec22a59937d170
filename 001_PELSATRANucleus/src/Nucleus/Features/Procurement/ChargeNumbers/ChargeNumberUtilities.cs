/*
 * Holds the visibility rule shared by the charge number queries. One overload takes the view model
 * and one takes the stored entity, and both apply identical steps.
 */
using System;
using System.Security.Claims;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Data.Models;

namespace PELSATRA.Nucleus.Features.Procurement.ChargeNumbers
{
    public static class ChargeNumberUtilities
    {
        internal static bool CanUserViewChargeNumber(ClaimsPrincipal user, ChargeNumberViewModel chargeNumber)
        {
            // Holding every permission of Roles.ViableAdmin bypasses the name check, so such a
            // user sees all charge numbers.
            if (user.HasAllPermissions(Roles.ViableAdmin))
                return true;

            // For other users the match is case-insensitive, so "viable-ops" and "VIABLE" are
            // hidden as well as "Viable".
            if (chargeNumber.Name.Contains("Viable", StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }
        
        internal static bool CanUserViewChargeNumber(ClaimsPrincipal user, ChargeNumber chargeNumber)
        {
            if (user.HasAllPermissions(Roles.ViableAdmin))
                return true;

            if (chargeNumber.Name.Contains("Viable", StringComparison.OrdinalIgnoreCase))
                return false;

            return true;
        }
    }
}
