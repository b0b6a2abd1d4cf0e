namespace Zenrenor.Core.History;

/// <summary>
/// Undo and redo of <see cref="IUndoableCommand"/>s. Commands run or recorded while a
/// <see cref="Batch"/> is open become one entry, undone and redone together.
/// </summary>
public sealed class HistoryStack
{
    private readonly Stack<IUndoableCommand> _undo = new();
    private readonly Stack<IUndoableCommand> _redo = new();
    private List<IUndoableCommand>? _batch;
    private string _batchDescription = string.Empty;
    private int _batchDepth;

    public bool CanUndo => _undo.Count > 0;

    public bool CanRedo => _redo.Count > 0;

    public event EventHandler? Changed;

    /// <summary>Runs the command and records it.</summary>
    public void Execute(IUndoableCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // The redo branch is let go before the command runs, while the bitmap its first command
        // displaced is still the base image and so is kept for the new command's undo.
        DropRedo();
        command.Do();
        Record(command);
    }

    /// <summary>Records a command whose change has already been made (a finished drag, say).</summary>
    public void Record(IUndoableCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        if (_batch is not null)
        {
            _batch.Add(command);
            return;
        }
        Push(command);
    }

    public void Undo()
    {
        if (_undo.Count == 0) return;
        var command = _undo.Pop();
        command.Undo();
        _redo.Push(command);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Redo()
    {
        if (_redo.Count == 0) return;
        var command = _redo.Pop();
        command.Redo();
        _undo.Push(command);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Groups what is recorded until the returned handle is disposed into one entry. Batches nest:
    /// only the outermost one makes the entry, under its own description.
    /// </summary>
    public IDisposable Batch(string description)
    {
        if (_batchDepth++ == 0)
        {
            _batch = new List<IUndoableCommand>();
            _batchDescription = description;
        }
        return new BatchScope(this);
    }

    private void EndBatch()
    {
        if (--_batchDepth > 0) return;
        var commands = _batch!;
        _batch = null;
        if (commands.Count == 1) Push(commands[0]);
        else if (commands.Count > 1) Push(new BatchCommand(_batchDescription, commands));
    }

    private void Push(IUndoableCommand command)
    {
        _undo.Push(command);
        DropRedo();
        Changed?.Invoke(this, EventArgs.Empty);
    }

    // A new edit ends the redo branch; whatever those commands held for it is let go.
    private void DropRedo()
    {
        while (_redo.Count > 0)
            (_redo.Pop() as IDisposable)?.Dispose();
    }

    private sealed class BatchScope(HistoryStack owner) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            owner.EndBatch();
        }
    }

    private sealed class BatchCommand(string description, IReadOnlyList<IUndoableCommand> commands)
        : IUndoableCommand, IDisposable
    {
        public string Description { get; } = description;

        public void Do()
        {
            foreach (var command in commands) command.Redo();
        }

        public void Undo()
        {
            for (int i = commands.Count - 1; i >= 0; i--) commands[i].Undo();
        }

        public void Dispose()
        {
            foreach (var command in commands) (command as IDisposable)?.Dispose();
        }
    }
}
