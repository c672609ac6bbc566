/*
 * Keeps undo and redo stacks of whole workspace snapshots, each one a list of documents taken
 * before a change. The caller records the current list before every edit; Undo and Redo take the
 * current list, push it onto the opposite stack and return the snapshot to show.
 */
using EvidenceStamper.Core.Models;

namespace EvidenceStamper.App.ViewModels;

/// <summary>PDF編集の取り消し／やり直し。変更の直前の作業領域（文書の並び）を積む。</summary>
public sealed class PdfEditHistory
{
    private readonly Stack<IReadOnlyList<PdfEditDocument>> _undo = new();
    private readonly Stack<IReadOnlyList<PdfEditDocument>> _redo = new();

    public bool CanUndo => _undo.Count > 0;

    public bool CanRedo => _redo.Count > 0;

    /// <summary>変更の直前の状態を積む。新しい変更のあとは、やり直しの履歴を捨てる。</summary>
    public void RecordBeforeChange(IReadOnlyList<PdfEditDocument> documents)
    {
        _undo.Push(documents);
        // A new edit makes any undone states unreachable, so the redo stack is emptied.
        _redo.Clear();
    }

    /// <summary>1つ前の状態を返す（今の状態はやり直し用に積む）。戻せるものがなければ null。</summary>
    public IReadOnlyList<PdfEditDocument>? Undo(IReadOnlyList<PdfEditDocument> current)
    {
        if (_undo.Count == 0)
        {
            return null;
        }
        _redo.Push(current);
        return _undo.Pop();
    }

    /// <summary>取り消した状態をもう一度返す（今の状態は取り消し用に積む）。なければ null。</summary>
    public IReadOnlyList<PdfEditDocument>? Redo(IReadOnlyList<PdfEditDocument> current)
    {
        if (_redo.Count == 0)
        {
            return null;
        }
        _undo.Push(current);
        return _redo.Pop();
    }
}
