using System.Security.AccessControl;

namespace System.IO.Pipes;

/// <summary>
/// net48 creates a pipe with an ACL through the <see cref="NamedPipeServerStream"/> constructor;
/// this gives it the factory the pipe servers call. Pipes outside Windows have no ACL.
/// </summary>
internal static class NamedPipeServerStreamAcl
{
    public static NamedPipeServerStream Create(
        string pipeName,
        PipeDirection direction,
        int maxNumberOfServerInstances,
        PipeTransmissionMode transmissionMode,
        PipeOptions options,
        int inBufferSize,
        int outBufferSize,
        PipeSecurity? pipeSecurity,
        HandleInheritability inheritability = HandleInheritability.None,
        PipeAccessRights additionalAccessRights = default) =>
        OperatingSystem.IsWindows()
            ? new NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options,
                inBufferSize, outBufferSize, pipeSecurity, inheritability, additionalAccessRights)
            : new NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options,
                inBufferSize, outBufferSize);
}
