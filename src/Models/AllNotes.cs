using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using MelnoRa.Services;

namespace MelnoRa.Models;

/// <summary>
/// 全部便签（主页网格的数据源）。
/// </summary>
public class AllNotes
{
    /// <summary>
    /// The context of the thread that made the model (the UI thread in the app); Notes is only
    /// changed there.
    /// </summary>
    private readonly SynchronizationContext? uiContext = SynchronizationContext.Current;
    private readonly int uiThreadId = Environment.CurrentManagedThreadId;

    public ObservableCollection<Note> Notes { get; } = new();

    /// <summary>
    /// 按排序加载全部便签及其附件。May run on a worker thread: the list is then handed to the UI
    /// thread to fill Notes.
    /// </summary>
    public void LoadNotes()
    {
        var notes = DatabaseService.GetAllNotes();
        foreach (var note in notes)
        {
            note.LoadAttachments();
        }

        if (uiContext != null && Environment.CurrentManagedThreadId != uiThreadId)
        {
            uiContext.Post(_ => ReplaceNotes(notes), null);
        }
        else
        {
            ReplaceNotes(notes);
        }
    }

    private void ReplaceNotes(List<Note> notes)
    {
        Notes.Clear();
        foreach (var note in notes)
        {
            Notes.Add(note);
        }
    }
}
