namespace SharedLib;

public class IpcMessage
{
    public IpcCommand Command { get; set; }
    public string Parameter { get; set; } = string.Empty;
}
