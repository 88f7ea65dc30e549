/*
 * Represents a note and its attachments, keeping database rows and attachment files in step.
 * Attachments load lazily and only once. Save, Delete, AddAttachmentFromStoredFile and
 * RemoveAttachment each write to DatabaseService immediately. Every change to Attachments raises
 * change events for the two properties derived from that collection.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using MelnoRa.Services;
using Microsoft.UI.Xaml.Media;

namespace MelnoRa.Models;

/// <summary>
/// 便签。
/// </summary>
public class Note : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public long Id { get; set; }

    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// 卡片上显示的保存时间。
    /// </summary>
    public string Date { get; set; } = string.Empty;

    /// <summary>
    /// Filled in place, since the editor binds it once.
    /// </summary>
    public ObservableCollection<NoteAttachment> Attachments { get; } = new();

    public bool AttachmentsLoaded { get; private set; }

    public bool HasAttachments => Attachments.Count > 0;

    public ImageSource? PrimaryAttachmentImageSource => Attachments.FirstOrDefault()?.ImageSource;

    public Note()
    {
        // HasAttachments and PrimaryAttachmentImageSource are computed from Attachments, so every
        // add or remove announces both.
        Attachments.CollectionChanged += (s, e) =>
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasAttachments)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PrimaryAttachmentImageSource)));
        };
    }

    /// <summary>
    /// 从数据库加载附件（只加载一次）。
    /// </summary>
    public void LoadAttachments()
    {
        if (AttachmentsLoaded)
        {
            return;
        }

        // An unsaved note (Id 0) has no rows to read, but it is still marked as loaded.
        if (Id != 0)
        {
            foreach (var attachment in DatabaseService.GetNoteAttachments(Id))
            {
                Attachments.Add(attachment);
            }
        }
        AttachmentsLoaded = true;
    }

    /// <summary>
    /// 保存：新便签插入，已有便签更新。
    /// </summary>
    public void Save()
    {
        // Every save stamps the current local time to the minute. An Id of 0 marks a note that has
        // not been inserted yet, and it then keeps the new row id.
        Date = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        if (Id == 0)
        {
            Id = DatabaseService.InsertNote(Text, Date);
        }
        else
        {
            DatabaseService.UpdateNote(Id, Text, Date);
        }
    }

    /// <summary>
    /// 删除便签、附件记录和附件文件。
    /// </summary>
    public void Delete()
    {
        // Loading first ensures that files of attachments never loaded are deleted too; the files
        // are removed before the rows that name them.
        LoadAttachments();
        foreach (var attachment in Attachments)
        {
            File.Delete(AttachmentStorageService.ResolveStoredPath(attachment.StoredPath));
        }
        DatabaseService.DeleteNote(Id);
    }

    public void AddAttachmentFromStoredFile(string storedFileName, string originalFileName)
    {
        // The row is linked by the note's current Id, and the new attachment's id comes back from
        // the insert.
        var id = DatabaseService.InsertNoteAttachment(Id, storedFileName, originalFileName);
        Attachments.Add(new NoteAttachment { Id = id, StoredPath = storedFileName });
    }

    /// <summary>
    /// 删除附件记录和存储的文件。
    /// </summary>
    public void RemoveAttachment(NoteAttachment attachment)
    {
        DatabaseService.DeleteNoteAttachment(attachment.Id);
        File.Delete(AttachmentStorageService.ResolveStoredPath(attachment.StoredPath));
        Attachments.Remove(attachment);
    }
}
