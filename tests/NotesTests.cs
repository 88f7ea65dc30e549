/*
 * Tests for saving, listing, reordering and deleting notes and their attachments, each run in the
 * data folder that DataFolderTest creates. SaveNote creates notes through Note.Save.
 * StoreImageAsync writes bytes through AttachmentStorageService and returns a stored name, not a
 * path. ResolveStoredPath later turns that name into a file under the Attachments folder.
 * QueuedContext holds what AllNotes posts to the context it captured, so a test can run that work
 * itself and check when Notes changes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelnoRa.Models;
using MelnoRa.Services;
using Xunit;

namespace MelnoRa.Tests;

public class NotesTests : DataFolderTest
{
    /// <summary>
    /// Save assigns the Id and Date, so callers can use them as soon as this returns.
    /// </summary>
    private static Note SaveNote(string text)
    {
        var note = new Note { Text = text };
        note.Save();
        return note;
    }

    /// <summary>
    /// The stream is disposed after SaveStreamAsync finishes, because the await sits inside the
    /// using scope.
    /// </summary>
    private static async Task<string> StoreImageAsync(byte[] bytes)
    {
        using var stream = new MemoryStream(bytes).AsRandomAccessStream();
        return await AttachmentStorageService.SaveStreamAsync(stream, ".png");
    }

    /// <summary>
    /// Stands for the UI thread: keeps what is posted to it until the test runs it.
    /// </summary>
    private sealed class QueuedContext : SynchronizationContext
    {
        /// <summary>
        /// Only Post is overridden, so only posted work lands in this list; the test runs each
        /// entry by hand.
        /// </summary>
        public readonly List<(SendOrPostCallback callback, object? state)> Posted = new();

        public override void Post(SendOrPostCallback d, object? state) => Posted.Add((d, state));
    }

    [Fact]
    public void LoadNotes_ListsStoredNotesNewestFirstWithDateAndAttachments()
    {
        var first = SaveNote("first");
        var second = SaveNote("second");
        // No file named a.png is written, so this adds only the attachment row, which is all the
        // listing reads.
        second.AddAttachmentFromStoredFile("a.png", "Pasted.png");

        var model = new AllNotes();
        model.LoadNotes();

        Assert.Equal(new[] { second.Id, first.Id }, model.Notes.Select(n => n.Id));
        Assert.Equal(second.Date, model.Notes[0].Date);
        // LoadNotes fills each note's attachments up front, so HasAttachments is correct without a
        // later LoadAttachments.
        Assert.True(model.Notes[0].AttachmentsLoaded);
        Assert.True(model.Notes[0].HasAttachments);
        Assert.False(model.Notes[1].HasAttachments);
    }

    [Fact]
    public async Task LoadNotes_OnAWorkerThread_ChangesNotesOnlyOnTheUiThread()
    {
        SaveNote("first");
        var uiContext = new QueuedContext();
        var previous = SynchronizationContext.Current;
        // The context is set only around the constructor, so AllNotes must capture it when it is
        // built and not when LoadNotes runs.
        SynchronizationContext.SetSynchronizationContext(uiContext);
        AllNotes model;
        try
        {
            model = new AllNotes();
        }
        finally
        {
            // The previous context is put back so that the test's own awaits don't post into a
            // queue that nothing drains.
            SynchronizationContext.SetSynchronizationContext(previous);
        }

        await Task.Run(model.LoadNotes);
        // Right after LoadNotes returns on the worker thread, Notes is still empty, because the
        // change waits in the queue.
        Assert.Empty(model.Notes);

        // Exactly one post means the whole list change arrives as a single callback.
        var (callback, state) = Assert.Single(uiContext.Posted);
        callback(state);
        Assert.Single(model.Notes);
    }

    [Fact]
    public void Save_InsertsNewNoteThenUpdatesTheSameRow()
    {
        var note = SaveNote("draft");
        Assert.NotEqual(0, note.Id);
        Assert.False(string.IsNullOrEmpty(note.Date));

        note.Text = "edited";
        note.Save();

        // A single row with the same Id shows that the second Save updated the row instead of
        // inserting another.
        var stored = Assert.Single(DatabaseService.GetAllNotes());
        Assert.Equal(note.Id, stored.Id);
        Assert.Equal("edited", stored.Text);
    }

    [Fact]
    public async Task Delete_RemovesNoteAttachmentRowsAndFiles()
    {
        var note = SaveNote("with image");
        var stored = await StoreImageAsync(new byte[] { 1, 2, 3 });
        note.AddAttachmentFromStoredFile(stored, "Pasted.png");
        var kept = SaveNote("other");
        kept.AddAttachmentFromStoredFile("kept.png", "Pasted.png");

        // The read view hands over a note whose attachments are not loaded yet.
        new Note { Id = note.Id }.Delete();

        Assert.Equal(new[] { kept.Id }, DatabaseService.GetAllNotes().Select(n => n.Id));
        Assert.Empty(DatabaseService.GetNoteAttachments(note.Id));
        Assert.Single(DatabaseService.GetNoteAttachments(kept.Id));
        // The file is gone even though the Note passed to Delete never loaded its attachments, so
        // Delete must look them up by Id.
        Assert.False(File.Exists(AttachmentStorageService.ResolveStoredPath(stored)));
    }

    [Fact]
    public void UpdateNotesSortOrder_KeepsTheDraggedOrder()
    {
        var a = SaveNote("a");
        var b = SaveNote("b");
        var c = SaveNote("c");

        // Stored sort orders take priority over the newest-first default: c was saved after b but
        // comes before it here.
        DatabaseService.UpdateNotesSortOrder(new[] { (a.Id, 0), (c.Id, 1), (b.Id, 2) }.ToList());

        Assert.Equal(new[] { a.Id, c.Id, b.Id }, DatabaseService.GetAllNotes().Select(n => n.Id));
    }

    [Fact]
    public async Task PastedImage_IsStoredShownAndRemoved()
    {
        var note = SaveNote("");
        var stored = await StoreImageAsync(new byte[] { 137, 80, 78, 71 });
        var path = AttachmentStorageService.ResolveStoredPath(stored);
        // The stored name is relative; it resolves to Folder/Attachments/name.
        Assert.Equal(Path.Combine(Folder, "Attachments", stored), path);
        Assert.Equal(new byte[] { 137, 80, 78, 71 }, File.ReadAllBytes(path));

        note.AddAttachmentFromStoredFile(stored, "Pasted.png");
        var attachment = Assert.Single(note.Attachments);
        Assert.True(note.HasAttachments);
        // A new Note with only the Id proves that the attachment row was written to the database
        // and not just kept in memory.
        var reloaded = new Note { Id = note.Id };
        reloaded.LoadAttachments();
        Assert.Equal(stored, Assert.Single(reloaded.Attachments).StoredPath);

        note.RemoveAttachment(attachment);

        Assert.False(note.HasAttachments);
        Assert.False(File.Exists(path));
        Assert.Empty(DatabaseService.GetNoteAttachments(note.Id));
    }

    [Fact]
    public async Task StoredNames_AreUniqueAndAnEmptyNameResolvesToNothing()
    {
        var one = await StoreImageAsync(new byte[] { 1 });
        // Identical bytes give different names, so a name does not come from the file's content.
        var two = await StoreImageAsync(new byte[] { 1 });

        Assert.NotEqual(one, two);
        Assert.EndsWith(".png", one);
        // An empty name resolves to an empty string rather than to the Attachments folder itself.
        Assert.Equal(string.Empty, AttachmentStorageService.ResolveStoredPath(""));
    }
}
