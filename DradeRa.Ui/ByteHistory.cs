using System.Collections.Generic;

namespace DradeRa.Ui;

/// <summary>
/// PDF 손질의 되돌리기 · 다시 하기 — 손질하기 전의 파일 바이트를 통째로 쌓아 둔다.
/// 쌓인 바이트가 한도를 넘으면 가장 오랜 것부터 버리되, 바로 앞 한 걸음은 늘 남긴다.
/// 새 손질을 쌓으면 다시 하기는 비운다.
/// </summary>
public sealed class ByteHistory
{
    /// <summary>쌓아 둘 바이트의 한도 — 되돌리기와 다시 하기를 합친 것.</summary>
    public const long LimitBytes = 256L * 1024 * 1024;

    private readonly LinkedList<byte[]> _undo = new();
    private readonly Stack<byte[]> _redo = new();
    private long _held;

    public bool CanUndo => _undo.Count > 0;

    public bool CanRedo => _redo.Count > 0;

    /// <summary>되돌릴 수 있는 걸음 수.</summary>
    public int UndoCount => _undo.Count;

    /// <summary>손질하기 전의 바이트를 쌓는다.</summary>
    public void Push(byte[] before)
    {
        while (_redo.Count > 0) _held -= _redo.Pop().Length;
        _undo.AddLast(before);
        _held += before.Length;
        while (_held > LimitBytes && _undo.Count > 1)
        {
            _held -= _undo.First!.Value.Length;
            _undo.RemoveFirst();
        }
    }

    /// <summary>한 걸음 되돌린다 — 지금 바이트는 다시 하기에 쌓고 앞의 바이트를 돌려준다. 없으면 null.</summary>
    public byte[]? Undo(byte[] current)
    {
        if (_undo.Count == 0) return null;
        byte[] before = _undo.Last!.Value;
        _undo.RemoveLast();
        _held += current.Length - before.Length;
        _redo.Push(current);
        return before;
    }

    /// <summary>되돌린 것을 다시 한다 — 지금 바이트는 되돌리기에 쌓고 뒤의 바이트를 돌려준다. 없으면 null.</summary>
    public byte[]? Redo(byte[] current)
    {
        if (_redo.Count == 0) return null;
        byte[] after = _redo.Pop();
        _held += current.Length - after.Length;
        _undo.AddLast(current);
        return after;
    }
}
