using System;
using System.Collections.Generic;

namespace Caldevel.Editor;

/// <summary>
/// A bounded undo history based on document snapshots. Because <see cref="DocumentState"/>
/// is immutable, snapshots share every unmodified annotation and the whole thing stays light.
/// </summary>
public sealed class UndoStack
{
    /// <summary>
    /// Only the undo list is capped; once it exceeds this many snapshots the oldest is dropped, so
    /// history past 100 changes is lost.
    /// </summary>
    private const int Limit = 100;
    private readonly LinkedList<DocumentState> _undo = new();
    private readonly Stack<DocumentState> _redo = new();

    /// <summary>
    /// Raised after the history changes, so the UI can refresh.
    /// </summary>
    public event Action? Changed;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>Records the state that existed BEFORE a change was made.</summary>
    public void Push(DocumentState stateBeforeChange)
    {
        _undo.AddLast(stateBeforeChange);
        if (_undo.Count > Limit)
            _undo.RemoveFirst();
        // A fresh change starts a new branch, so the states that could have been redone no longer
        // apply.
        _redo.Clear();
        Changed?.Invoke();
    }

    /// <summary>Undo returns the previous state and remembers the current one for redo.</summary>
    public DocumentState? Undo(DocumentState current)
    {
        // An empty history returns null; the caller keeps its current state and the redo stack is
        // left untouched.
        if (_undo.Last is null) return null;
        var previous = _undo.Last.Value;
        _undo.RemoveLast();
        // Stored so Redo can return to exactly the state being undone from.
        _redo.Push(current);
        Changed?.Invoke();
        return previous;
    }

    public DocumentState? Redo(DocumentState current)
    {
        if (_redo.Count == 0) return null;
        var next = _redo.Pop();
        // Redo does not clear or trim anything, so the state it leaves goes straight back onto the
        // undo list.
        _undo.AddLast(current);
        Changed?.Invoke();
        return next;
    }
}
