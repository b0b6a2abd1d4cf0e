namespace Zenrenor.Core.History;

/// <summary>
/// A reversible edit in the markup history.
/// </summary>
public interface IUndoableCommand
{
    /// <summary>Short description, e.g. "Delete annotation".</summary>
    string Description { get; }

    void Do();

    void Undo();

    /// <summary>
    /// Re-applies an edit that was previously undone. Defaults to <see cref="Do"/>.
    /// </summary>
    void Redo() => Do();
}
