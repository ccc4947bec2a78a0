namespace SharedLib;

/// <summary>Answer to one <see cref="IpcMessage"/> on the service pipe.</summary>
public class IpcResponse
{
    public bool Success { get; set; }

    /// <summary>JSON of the command's result, when it has one.</summary>
    public string? Payload { get; set; }

    public string? Error { get; set; }

    public static IpcResponse Fail(string error) => new() { Success = false, Error = error };
}
