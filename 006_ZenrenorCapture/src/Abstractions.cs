namespace Zenrenor.Capture.Abstractions;

/// <summary>
/// The capture contracts live in <c>Zenrenor.Capture</c>; several files still import this namespace, and another
/// assembly sees a namespace only through a type declared in it.
/// </summary>
internal static class NamespaceAnchor
{
}
