/*
 * Defines a message-less exception and a generic status-change exception whose message turns both
 * status ids into names through BaseStatus.StatusIdToName.
 */
using PELSATRA.Nucleus.Data.Models;
using System;

namespace PELSATRA.Nucleus;

public class HasRelationshipsException : Exception
{
    public HasRelationshipsException() : base() { }
}

public class StatusChangeException<TStatus> : Exception where TStatus : BaseStatus<TStatus>
{
    public StatusChangeException(int oldStatus, int newStatus)
        : base($"Can't change status from {BaseStatus<TStatus>.StatusIdToName(oldStatus)} to {BaseStatus<TStatus>.StatusIdToName(newStatus)}") { }
}
