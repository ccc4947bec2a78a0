using System.Text.Json.Serialization;

namespace Common.Models;

/// <summary>A command the cloud queues for a device, delivered in the heartbeat response.</summary>
public class DeviceCommand
{
    [JsonPropertyName("commandId")]
    public string CommandId { get; set; } = string.Empty;

    /// <summary>One of the <see cref="Models.CommandType"/> values.</summary>
    [JsonPropertyName("commandType")]
    public string CommandType { get; set; } = string.Empty;

    /// <summary>One of the <see cref="CommandPriority"/> values.</summary>
    [JsonPropertyName("priority")]
    public int Priority { get; set; } = CommandPriority.Normal;

    [JsonPropertyName("requiresAck")]
    public bool RequiresAck { get; set; }

    [JsonPropertyName("payload")]
    public Dictionary<string, object> Payload { get; set; } = new();
}

/// <summary>A device's report of one executed command, sent back in the next heartbeat.</summary>
public class CommandExecutionAck
{
    [JsonPropertyName("commandId")]
    public string CommandId { get; set; } = string.Empty;

    [JsonPropertyName("commandType")]
    public string CommandType { get; set; } = string.Empty;

    /// <summary>One of the <see cref="CommandExecutionStatus"/> values.</summary>
    [JsonPropertyName("status")]
    public string Status { get; set; } = string.Empty;

    /// <summary>One of the <see cref="CommandExecutionResultCode"/> values.</summary>
    [JsonPropertyName("resultCode")]
    public string? ResultCode { get; set; }
}
