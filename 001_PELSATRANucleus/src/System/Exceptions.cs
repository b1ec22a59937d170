/*
 * Exception for missing permissions: it uses a default message, or a message naming the missing
 * Permissions value, and can wrap an inner exception.
 */
using PELSATRA.Nucleus.Authorization;

namespace System;

[Serializable]
public class PermissionsException : Exception
{
    private const string DefaultMessage = "User doesn't have the correct permissions.";

    public PermissionsException(string message = DefaultMessage, Exception? inner = null) : base(message, inner) { }
    
    public PermissionsException(Permissions permission) : base($"User doesn't have {permission} access.") { }

    public PermissionsException(Permissions permission, Exception inner) : base($"User doesn't have {permission} access.", inner) { }
}
