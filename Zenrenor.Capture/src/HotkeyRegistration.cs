using Zenrenor.Core.Input;

namespace Zenrenor.Capture;

/// <summary>The platform's answer to registering one global hotkey for an action.</summary>
public sealed record HotkeyRegistration
{
    public required string ActionId { get; init; }

    public required Hotkey Hotkey { get; init; }

    public required HotkeyStatus Status { get; init; }

    /// <summary>The reason the platform gave, or null when it was taken.</summary>
    public string? Detail { get; init; }

    /// <summary>True when the hotkey is actually listening.</summary>
    public bool IsActive => Status == HotkeyStatus.Active;
}
