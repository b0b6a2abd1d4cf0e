namespace Zenrenor.App.Sharing;

/// <summary>
/// Where a share goes. A transient one (the clipboard) is scanned only when policy locks the
/// gate on; a retained one leaves the machine or outlives the moment.
/// </summary>
public enum ShareDestinationKind
{
    Transient,
    Retained,
    Clipboard = Transient,
    Destination = Retained,
    Email = Retained,
}
