/*
 * Keeps bounded undo and redo stacks of cloned snapshots. Call Record with the state before each
 * change, and pass the present state to Undo or Redo so it can be cloned onto the opposite stack.
 */
namespace Launcher.Core.Editor;

public sealed class SnapshotHistory<T>
{
    private readonly Func<T, T> _clone;
    private readonly int _capacity;
    private readonly Stack<T> _undo = new();
    private readonly Stack<T> _redo = new();
    public SnapshotHistory(Func<T, T> clone, int capacity = 100) { _clone = clone; _capacity = Math.Max(1, capacity); }
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public void Record(T current) { _undo.Push(_clone(current)); _redo.Clear(); Trim(_undo); }
    public T Undo(T current) { if (!CanUndo) return current; _redo.Push(_clone(current)); return _undo.Pop(); }
    public T Redo(T current) { if (!CanRedo) return current; _undo.Push(_clone(current)); return _redo.Pop(); }
    public void Clear() { _undo.Clear(); _redo.Clear(); }
    private void Trim(Stack<T> stack)
    {
        if (stack.Count <= _capacity) return;
        // Stack enumeration starts at the newest item, so Take keeps the newest entries and
        // Reverse restores their push order.
        var retained = stack.Take(_capacity).Reverse().ToArray();
        stack.Clear();
        foreach (var item in retained) stack.Push(item);
    }
}
