using System.Text.Json.Serialization;

namespace CaptureStudio.Core.Licensing;

/// <summary>The server's answer to one question about one licence.</summary>
public sealed record ServerAnswer(string Status, string? Code, string Message)
{
    /// <summary>Whether the server has withdrawn this licence: a withdrawal is
    /// the server saying no.</summary>
    public bool Withdrawn => Status is "suspended" or "revoked" or "invalid" or "device_removed" or "no_seats";
}
