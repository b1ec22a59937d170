/*
 * Guards bulk delete and bulk upsert of order invoices by the parent order's status and the
 * caller's rights. Each class overrides CheckPermissions, which receives the claims principal, the
 * resolved user record and the order. A failed rule throws, which stops the command. Passing
 * returns a completed ValueTask.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using AutoMapper;
using MediatR.Pipeline;
using Microsoft.AspNetCore.Http;
using MediatR;
using System;
using Humanizer;
using Microsoft.EntityFrameworkCore;
using PELSATRA.Repositories;
using PELSATRA.Nucleus.Data.Models;
using PELSATRA.Nucleus.Data.ViewModels;
using PELSATRA.Nucleus.Data.DTOs;
using PELSATRA.Nucleus.Authorization;
using PELSATRA.Nucleus.Features.Generic.Commands.Behaviors.Pre;
using PELSATRA.Nucleus.Utilities.Constants;

namespace PELSATRA.Nucleus.Features.Procurement.OrderInvoices.Commands.Behaviors.Pre
{
    class CanDeleteRange : DeleteRangePreProcessor<OrderInvoice, OrderInvoiceViewModel, Order>
    {
        public CanDeleteRange(IHttpContextAccessor accessor, IUnitOfWork unitOfWork)
            : base(accessor, unitOfWork)
        {
        }

        protected override ValueTask CheckPermissions(ClaimsPrincipal user, User currentUser, Order order, IEnumerable<int> ids)
        {
            // Delete is allowed in two statuses only; any other status reaches the default branch
            // and throws.
            switch (order.StatusId)
            {
                case Statuses.NeedsAttention:
                    if (order.OwnerId != currentUser.Id)
                        throw new PermissionsException($"Only the order requestor can delete invoices when status is {nameof(Statuses.NeedsAttention).Humanize()}");

                    break;
                case Statuses.Open:
                    // In Open status the owner rule does not apply; any user holding
                    // CanPurchaseOrder may delete.
                    if (!user.HasPermission(Permissions.CanPurchaseOrder))
                        throw new PermissionsException(Permissions.CanPurchaseOrder);

                    break;
                default:
                    throw new Exception("Can not remove invoices in current order status");
            }
            return ValueTask.CompletedTask;
        }
    }

    class CanUpsertRange : UpsertRangePreProcessor<OrderInvoice, OrderInvoiceInput, OrderInvoiceViewModel, Order>
    {
        public CanUpsertRange(IHttpContextAccessor accessor, IUnitOfWork unitOfWork)
            : base(accessor, unitOfWork)
        {
        }

        protected override ValueTask CheckPermissions(ClaimsPrincipal user, User currentUser, Order order, IEnumerable<OrderInvoiceInput> upserts)
        {
            // Upsert is allowed only while the order is BudgetAvailable or Open; every other
            // status throws in the else branch.
            if (order.StatusId == Statuses.BudgetAvailable ||
                order.StatusId == Statuses.Open)
            {
                // The permission is checked before change detection, so a user without it gets a
                // PermissionsException even when nothing changed.
                if (!user.HasPermission(Permissions.CanPurchaseOrder))
                    throw new PermissionsException(Permissions.CanPurchaseOrder);
                // A null invoice collection is treated as empty, so an empty upsert on an order
                // with no invoices throws "No changes", while any non-empty upsert passes.
                if (!InvoicesHaveChanged(order.Invoices ?? new List<OrderInvoice>(), upserts))
                    throw new Exception("No changes were made to existing invoices");
            }
            else
                throw new Exception("Cannot upsert order invoices in current order status");

            return ValueTask.CompletedTask;
        }


        /// <summary>
        /// Compares only the count and the set of ids, not field values, so editing an amount on
        /// invoices 1 and 2 while sending ids 1 and 2 counts as no change.
        /// </summary>
        private bool InvoicesHaveChanged(ICollection<OrderInvoice> invoices, IEnumerable<OrderInvoiceInput> newInvoices)
        {
            // compare the number of invoices
            if (invoices.Count != newInvoices.Count())
                return true;

            // compare the invoice ids
            if (invoices.Any(oi => !newInvoices.Any(ui => oi.Id.Equals(ui.Id))))
                return true;

            // Reached only with equal counts where every existing id is also sent; existing ids 1,
            // 1 and sent ids 1, 2 give true here because 2 is new.
            if (newInvoices.Any(ui => !invoices.Any(oi => ui.Id.Equals(oi.Id))))
                return true;

            return false;
        }
    }
}
