/*
 * Two extension methods write per-user authorization rows for a tenant. The first builds a query
 * over tenants by name plus a condition chosen by tenant type, then creates or updates the user's
 * hierarchical data-access row that points at the tenant it finds. The second looks up a tenant by
 * name, loads its company, and adds or replaces the user's feature row with the company's allowed
 * features. Each saves changes at once and does nothing when no tenant matches.
 */
using System;
using System.Linq;
using System.Data;
using System.Reflection;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using PELSATRA.Nucleus.Authorization;

namespace Microsoft.EntityFrameworkCore
{
    public static class IAuthorizeDbContextExtensions
    {
        public static void AddUpdateDataAccessHierarchical(
            this IAuthorizeDbContext context,
            string userEmail,
            string tenantName,
            string tenantType)
        {
            // Finds the EndsWith(string) overload, which the SubGroup and Department branches call
            // on DataKey.
            MethodInfo? endsWithMethod = typeof(string).GetMethod("EndsWith", new Type[] { typeof(string) });

            ParameterExpression t = Expression.Parameter(typeof(TenantBase), "t");
            MemberExpression nameProperty = Expression.PropertyOrField(t, nameof(TenantBase.Name));
            MemberExpression parentProperty = Expression.PropertyOrField(t, nameof(TenantBase.ParentItemId));
            MemberExpression keyProperty = Expression.PropertyOrField(t, nameof(TenantBase.DataKey));
            ConstantExpression nameArg = Expression.Constant(tenantName);
            // The base condition is t.Name == tenantName; exactly one type-specific test is ANDed
            // onto it below.
            Expression resultNameExp = Expression.Equal(nameProperty, nameArg);

            // For Company, the match must also have a null ParentItemId.
            if (tenantType == nameof(TenantType.Company))
            {
                ConstantExpression parentArg = Expression.Constant(null);
                BinaryExpression eqNullExp = Expression.Equal(parentProperty, parentArg);
                resultNameExp = Expression.AndAlso(resultNameExp, eqNullExp);
            }
            else if (tenantType == nameof(TenantType.SubGroup))
            {
                // For SubGroup, the match's DataKey must end with "|"; Department uses "*"
                // instead.
                ConstantExpression keyArg = Expression.Constant("|");
                MethodCallExpression callEnds = Expression.Call(keyProperty, endsWithMethod!, keyArg);
                resultNameExp = Expression.AndAlso(resultNameExp, callEnds);
            }
            else
            {
                // Any tenant type other than the three names throws before any query runs.
                if (tenantType != nameof(TenantType.Department))
                {
                    throw new ConstraintException(
                        $"TenantType must be one of the following: {nameof(TenantType.Company)}, " +
                        $"{nameof(TenantType.SubGroup)}, or {nameof(TenantType.Department)}. " +
                        $"{tenantType} was provided.");
                }

                ConstantExpression keyArg = Expression.Constant("*");
                MethodCallExpression callEnds = Expression.Call(keyProperty, endsWithMethod!, keyArg);
                resultNameExp = Expression.AndAlso(resultNameExp, callEnds);
            }

            // Wraps the condition as an expression lambda, so the provider can translate it into
            // the tenant query.
            Expression<Func<TenantBase, bool>> resultExpression = Expression.Lambda<Func<TenantBase, bool>>(
                resultNameExp,
                new ParameterExpression[] { t });

            // Only the first match is used; with no match, nothing is added or saved.
            TenantBase? rootTenant = context.Tenants.FirstOrDefault(resultExpression);
            if (rootTenant != null)
            {
                // Looks up the user's data-access row by email: it creates one if missing,
                // otherwise it re-points the existing row at the root tenant.
                UserDataHierarchical? userData = context.DataAccess.FirstOrDefault(d => d.UserEmail == userEmail);
                if (userData == null)
                {
                    userData = new UserDataHierarchical(userEmail, rootTenant);
                    context.Add(userData);
                }
                else
                {
                    userData.Update(rootTenant);
                }
                context.SaveChanges();
            }
        }

        public static void AddUpdateFeaturesForUser(this IAuthorizeDbContext context, string userEmail, string tenantName)
        {
            TenantBase? companyTenant = context.Tenants
                .AsNoTracking()
                .FirstOrDefault(t => t.Name == tenantName);

            if (companyTenant != null)
            {
                FeaturesForUser? features = context.FeaturesForUsers
                    .AsNoTracking()
                    .FirstOrDefault(f => f.UserEmail == userEmail);

                // Loads the company by the id extracted from the tenant, and throws if no company
                // row has that key.
                Company? company = context.Find<Company>(companyTenant.ExtractCompanyId());

                if (company == null)
                {
                    throw new NullReferenceException(
                        $"Could not find the company with primary key of {companyTenant.ExtractCompanyId()}.");
                }

                if (features == null)
                {
                    features = new FeaturesForUser(userEmail, company.AllowedFeatures);
                    context.Add(features);
                }
                else
                {
                    // The row was read with AsNoTracking, so it is not tracked; a fresh instance
                    // with the company's current features is attached through Update and marked as
                    // modified.
                    features = new FeaturesForUser(userEmail, company.AllowedFeatures);
                    context.FeaturesForUsers.Update(features);
                }

                context.SaveChanges();
            }
        }
    }
}
