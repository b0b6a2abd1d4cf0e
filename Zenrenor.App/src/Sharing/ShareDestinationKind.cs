namespace Zenrenor.App.Sharing;

/// <summary>
/// Where a share goes. A transient one (the clipboard) lasts only the moment; a retained one leaves
/// the machine or outlives the moment. The default names no destination, so no share passes it.
/// </summary>
public enum ShareDestinationKind
{
    Unnamed,
    Transient,
    Retained,
    Clipboard = Transient,
    Destination = Retained,
    Email = Retained,
}
