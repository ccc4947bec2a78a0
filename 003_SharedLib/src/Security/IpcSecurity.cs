using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Common.Inventory;

namespace SharedLib.Security;

/// <summary>What a service-pipe command touches, which decides who may send it.</summary>
public enum IpcCommandCategory
{
    /// <summary>Device status any verified local caller may read.</summary>
    Read,

    /// <summary>Data of one user scope: only that user, or an administrator.</summary>
    UserScoped,

    /// <summary>Writes the machine licence: only the device owner, or an administrator.</summary>
    LicenseWrite,
}

/// <summary>The verified peer of a service-pipe connection.</summary>
public sealed record IpcCallerIdentity(string Sid, string UserScopeId, bool IsOwner, bool IsAdministrator);

public sealed record IpcAuthorizationResult(bool Allowed, string? DenyReason)
{
    public static IpcAuthorizationResult Allow() => new(true, null);
    public static IpcAuthorizationResult Deny(string reason) => new(false, reason);
}

public static class ServiceIpcAuthorizer
{
    public static IpcAuthorizationResult Authorize(IpcCommandCategory category, string? scopeId, IpcCallerIdentity caller)
    {
        ArgumentNullException.ThrowIfNull(caller);
        return category switch
        {
            IpcCommandCategory.Read => IpcAuthorizationResult.Allow(),
            IpcCommandCategory.UserScoped when caller.IsAdministrator
                || string.Equals(scopeId, caller.UserScopeId, StringComparison.OrdinalIgnoreCase) => IpcAuthorizationResult.Allow(),
            IpcCommandCategory.UserScoped => IpcAuthorizationResult.Deny("The requested scope belongs to another user."),
            IpcCommandCategory.LicenseWrite when caller.IsOwner || caller.IsAdministrator => IpcAuthorizationResult.Allow(),
            IpcCommandCategory.LicenseWrite => IpcAuthorizationResult.Deny("Only the device owner or an administrator may change the licence."),
            _ => IpcAuthorizationResult.Deny("Unknown command category."),
        };
    }
}

/// <summary>Pipe ACLs and peer identification for the local IPC pipes.</summary>
public static class IpcSecurity
{
    /// <summary>
    /// SYSTEM and Administrators get full control, interactive users read/write, and network
    /// logons are denied. Outside Windows there are no pipe ACLs: the descriptor stays empty.
    /// </summary>
    public static PipeSecurity BuildHardenedPipeSecurity()
    {
        var security = new PipeSecurity();
        if (!OperatingSystem.IsWindows())
        {
            return security;
        }

        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
        return security;
    }

    /// <summary>
    /// Identifies the connected client. On Windows the client's token is read by impersonating
    /// it; elsewhere the pipe is a socket reachable only by local users, and the caller is taken
    /// to be the user this process runs as. No enrolled owner means whoever activates is the owner.
    /// </summary>
    public static bool TryResolveCaller(NamedPipeServerStream pipe, string? ownerSid, out IpcCallerIdentity? caller, out string? error)
    {
        caller = null;
        error = null;
        try
        {
            string sid;
            bool isAdministrator;
            if (OperatingSystem.IsWindows())
            {
                WindowsIdentity? identity = null;
                pipe.RunAsClient(() => identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query));
                using (identity)
                {
                    sid = identity!.User!.Value;
                    isAdministrator = identity.IsSystem || new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            else
            {
                sid = "unix:" + Environment.UserName;
                isAdministrator = Environment.UserName == "root";
            }

            var isOwner = string.IsNullOrWhiteSpace(ownerSid) || string.Equals(ownerSid, sid, StringComparison.OrdinalIgnoreCase);
            caller = new IpcCallerIdentity(sid, InventoryScope.UserScopeFromSid(sid), isOwner, isAdministrator);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }
}
