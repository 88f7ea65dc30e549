/*
 * Edits one note in a RichEditBox. Navigation passes an existing Note or nothing; OnNavigatedTo
 * loads its text and attachments, and Save writes the trimmed plain text back before going to the
 * list page. Text moves between model and editor only through SetEditorPlainText and
 * GetEditorPlainText, which convert stored newlines to the editor's \r paragraphs with one extra
 * trailing paragraph mark and back. A TextChanging handler truncates over-long text and shares the
 * isEditorUpdating flag with SetEditorPlainText, so the page's own edits are not re-checked.
 * Pasting a bitmap stores it as an attachment, saving the note first if it has no Id, then inserts
 * any clipboard text.
 */
using MelnoRa.Services;
using MelnoRa.Models;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.System;
using Windows.UI.Core;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Streams;

namespace MelnoRa.Views;

/// <summary>
/// 便签编辑页。
/// </summary>
public sealed partial class NotePage : Page
{
    /// <summary>
    /// Set while the page itself rewrites the document, so NoteEditor_TextChanging returns early
    /// instead of reacting to its own truncation or SetText.
    /// </summary>
    private bool isEditorUpdating;
    /// <summary>
    /// Counted against the raw document text from GetText, which includes the trailing paragraph
    /// \r.
    /// </summary>
    private const int MaxNoteLength = 200_000;
    /// <summary>
    /// True while an image paste is awaiting; any Paste event arriving meanwhile is marked handled
    /// and dropped.
    /// </summary>
    private bool isPasteInProgress;

    /// <summary>
    /// 当前编辑的便签模型。
    /// </summary>
    private Note noteModel = new();

    /// <summary>
    /// 是否新建便签。
    /// </summary>
    private bool isNewNote = true;
    /// <summary>
    /// Starts at MinValue so the first over-limit edit always passes the three-second throttle in
    /// ShowLengthWarningAsync.
    /// </summary>
    private DateTime lastLengthWarningUtc = DateTime.MinValue;

    /// <summary>
    /// 初始化便签页。
    /// </summary>
    public NotePage()
    {
        InitializeComponent();
        // Add paste event handler for image support
        NoteEditor.Paste += NoteEditor_Paste;
        NoteEditor.TextChanging += NoteEditor_TextChanging;
        NoteEditor.TextChanged += NoteEditor_TextChanged;

        NoteEditor.KeyDown += NoteEditor_KeyDown;
    }

    private void NoteEditor_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Ctrl is read from the current thread's keyboard state, so Z counts only while Ctrl is
        // held; marking it handled keeps the key from being processed further.
        if (e.Key == VirtualKey.Z && InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Control).HasFlag(CoreVirtualKeyStates.Down))
        {
            NoteEditor.Document.Undo();
            e.Handled = true;
        }
    }

    /// <summary>
    /// 处理返回按钮点击。
    /// </summary>
    /// <param name="sender">事件源。</param>
    /// <param name="e">事件参数。</param>
    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // Goes to the list without saving, so unsaved edits are dropped.
        Frame.Navigate(typeof(AllNotesPage));
    }

    /// <summary>
    /// 保存当前便签。
    /// </summary>
    /// <param name="sender">事件源。</param>
    /// <param name="e">事件参数。</param>
    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // A note that is blank after trimming and has no attachments is not saved, and the page
        // stays open.
        var text = GetEditorPlainText().Trim();
        var hasText = !string.IsNullOrEmpty(text);
        var hasAttachments = noteModel.HasAttachments;

        if (!hasText && !hasAttachments)
        {
            return;
        }

        noteModel.Text = text ?? string.Empty;
        noteModel.Save();
        // From here the note counts as stored, so Delete will remove it.
        isNewNote = false;
        DeleteButton.Visibility = Visibility.Visible;

        Frame.Navigate(typeof(AllNotesPage));
    }

    /// <summary>
    /// 删除当前便签。
    /// </summary>
    /// <param name="sender">事件源。</param>
    /// <param name="e">事件参数。</param>
    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ContentDialog
        {
            Title = "删除便签",
            Content = "确定要删除这条便签吗？",
            PrimaryButtonText = "删除",
            CloseButtonText = "取消",
            XamlRoot = XamlRoot
        };

        var result = await dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        // An unsaved note has nothing stored, so confirming only navigates back. A note first
        // saved by an image paste is already marked stored and is deleted.
        if (!isNewNote)
        {
            noteModel.Delete();
        }

        // With no back history the dialog closes and the page stays.
        if (Frame.CanGoBack)
        {
            Frame.GoBack();
        }
    }

    /// <summary>
    /// Handles paste event to support image clipboard content.
    /// </summary>
    private async void NoteEditor_Paste(object sender, TextControlPasteEventArgs e)
    {
        if (isPasteInProgress)
        {
            e.Handled = true;
            return;
        }

        DataPackageView? dataPackage;
        try
        {
            // TryGetClipboardContent already returns null on its own failures; null below leaves
            // the event unhandled so the editor does its default paste.
            dataPackage = TryGetClipboardContent();
        }
        catch (Exception)
        {
            e.Handled = true;
            return;
        }

        if (dataPackage == null)
        {
            return;
        }

        bool hasImage = false;
        bool hasText = false;
        try
        {
            // If format checks throw, the event stays unhandled and the editor pastes normally.
            hasImage = dataPackage.Contains(StandardDataFormats.Bitmap);
            hasText = dataPackage.Contains(StandardDataFormats.Text);
        }
        catch (Exception)
        {
            return;
        }

        // Text-only content is left to the RichEditBox's built-in paste.
        if (!hasImage)
        {
            return;
        }

        // Must be set before the first await: the async void handler returns to the editor there,
        // and a later Handled would come too late to stop the default paste.
        e.Handled = true;
        isPasteInProgress = true;
        try
        {
            await TryAddImageFromClipboardAsync(dataPackage);
            // When the clipboard holds both, the image is attached first and the text is then
            // inserted at the caret by hand, since the default paste was suppressed.
            if (hasText)
            {
                var text = await TryGetClipboardTextAsync(dataPackage);
                if (!string.IsNullOrEmpty(text))
                {
                    InsertTextAtCaret(text);
                }
            }
        }
        finally
        {
            isPasteInProgress = false;
        }
    }

    private DataPackageView? TryGetClipboardContent()
    {
        try
        {
            // Both catch clauses turn a clipboard failure into null, which the caller treats as
            // nothing to handle.
            return Clipboard.GetContent();
        }
        catch (COMException ex) when (ex.HResult == unchecked((int)0x80004005))
        {
            return null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Tries to extract image from clipboard and add as attachment.
    /// </summary>
    private async Task TryAddImageFromClipboardAsync(DataPackageView view)
    {
        try
        {
            // Only handle bitmap/image content from clipboard (snipping captures)
            RandomAccessStreamReference? imageStream = await view.GetBitmapAsync();
            // A null reference means no bitmap, and nothing is attached.
            if (imageStream != null)
            {
                using var stream = await imageStream.OpenReadAsync();
                // Runs after the stream opens but before storage, so the note has an Id when the
                // attachment is linked to it.
                EnsureNotePersisted();
                var storedFileName = await AttachmentStorageService.SaveStreamAsync(stream, ".png");
                // The display name uses local time to the second, so two pastes in the same second
                // get the same name; the stored file name comes from the storage service.
                noteModel.AddAttachmentFromStoredFile(storedFileName, $"Pasted-{DateTime.Now:yyyyMMddHHmmss}.png");
                UpdateAttachmentsVisibility();
            }
        }
        catch (Exception)
        {
            // Silently ignore errors in paste handling
        }
    }

    /// <summary>
    /// An Id of 0 marks a note never saved. It is saved with the current text even when empty, so
    /// pasting an image into a blank new note creates a note.
    /// </summary>
    private void EnsureNotePersisted()
    {
        if (noteModel.Id == 0)
        {
            noteModel.Text = GetEditorPlainText().Trim();
            noteModel.Save();
            isNewNote = false;
            DeleteButton.Visibility = Visibility.Visible;
        }
    }

    private void RemoveAttachmentButton_Click(object sender, RoutedEventArgs e)
    {
        // Each remove button carries its NoteAttachment in Tag; other senders or tags are ignored.
        if (sender is Button button && button.Tag is NoteAttachment attachment)
        {
            noteModel.RemoveAttachment(attachment);
            UpdateAttachmentsVisibility();
        }
    }

    /// <summary>
    /// Switches between the attachment list and its placeholder, so exactly one shows. The null
    /// checks cover calls made before the named elements exist.
    /// </summary>
    private void UpdateAttachmentsVisibility()
    {
        var hasAttachments = noteModel.HasAttachments;

        if (AttachmentsPanel != null)
        {
            AttachmentsPanel.Visibility = hasAttachments ? Visibility.Visible : Visibility.Collapsed;
        }

        if (AttachmentPlaceholder != null)
        {
            AttachmentPlaceholder.Visibility = hasAttachments ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private void NoteEditor_TextChanging(RichEditBox sender, RichEditBoxTextChangingEventArgs args)
    {
        if (isEditorUpdating)
        {
            return;
        }

        try
        {
            // The text includes the editor's trailing \r, so that mark counts toward the limit.
            sender.Document.GetText(TextGetOptions.None, out var text);
            if (text != null && text.Length > MaxNoteLength)
            {
                isEditorUpdating = true;
                try
                {
                    // Deletes every character past the limit: with 200,050 characters the range
                    // starts at 200,000 and 50 characters are deleted. The warning runs unawaited
                    // so the handler does not block.
                    sender.Document.GetRange(MaxNoteLength, text.Length).Delete(TextRangeUnit.Character, text.Length - MaxNoteLength);
                    _ = ShowLengthWarningAsync();
                }
                finally
                {
                    isEditorUpdating = false;
                }
            }
        }
        catch (Exception)
        {
            // Fail silently; length protection is best-effort.
        }
    }

    private void NoteEditor_TextChanged(object sender, RoutedEventArgs e)
    {
    }

    private async Task ShowLengthWarningAsync()
    {
        // Repeated over-limit typing shows at most one dialog every three seconds; the timestamp
        // is updated even if the dialog then fails.
        if (DateTime.UtcNow - lastLengthWarningUtc < TimeSpan.FromSeconds(3))
        {
            return;
        }

        lastLengthWarningUtc = DateTime.UtcNow;
        // The dialog needs a XamlRoot, taken from the page's root content; without one no warning
        // is shown.
        if (Content is not FrameworkElement root)
        {
            return;
        }

        try
        {
            var dialog = new ContentDialog
            {
                Title = "Note too large",
                Content = $"Notes are limited to {MaxNoteLength:N0} characters to keep the editor stable.",
                CloseButtonText = "OK",
                XamlRoot = root.XamlRoot
            };

            await dialog.ShowAsync();
        }
        catch
        {
            // If the dialog can't be shown (e.g., during closing), silently ignore.
        }
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        // Any other parameter, including null, starts a fresh unsaved note.
        if (e.Parameter is Note existingNote)
        {
            noteModel = existingNote;
            isNewNote = false;
            SetEditorPlainText(existingNote.Text);
            DeleteButton.Visibility = Visibility.Visible;
        }
        else
        {
            noteModel = new Note();
            isNewNote = true;
            SetEditorPlainText(string.Empty);
            DeleteButton.Visibility = Visibility.Collapsed;
        }

        // Runs for new and existing notes alike, so the panels always match the model when the
        // page opens.
        noteModel.LoadAttachments();
        UpdateAttachmentsVisibility();
    }

    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);
        // Handlers attached in the constructor are removed here.
        if (NoteEditor != null)
        {
            // 离开页面时断开事件并清空控件
            NoteEditor.Paste -= NoteEditor_Paste;
            NoteEditor.TextChanging -= NoteEditor_TextChanging;
            NoteEditor.TextChanged -= NoteEditor_TextChanged;
            NoteEditor.KeyDown -= NoteEditor_KeyDown;

            // 清空文本防止卸载后残留
            try
            {
                NoteEditor.Document.SetText(TextSetOptions.None, "");
            }
            catch (Exception)
            {
            }
        }
    }

    private string GetEditorPlainText()
    {
        if (NoteEditor == null)
        {
            return string.Empty;
        }

        try
        {
            // Example: the editor holds "a\rb\r"; dropping the final \r gives "a\rb", and on
            // Windows the result is "a\r\nb".
            NoteEditor.Document.GetText(Microsoft.UI.Text.TextGetOptions.None, out var text);
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            // Remove trailing stray nulls
            text = text.TrimEnd('\u0000');

            // Trim the synthetic paragraph we keep in the editor
            if (text.EndsWith("\r", StringComparison.Ordinal))
            {
                // Removes only the single paragraph mark added by SetEditorPlainText; earlier
                // blank lines are kept.
                text = text[..^1];
            }

            // Normalize to platform newlines so entries persist cleanly
            return text.Replace("\r", Environment.NewLine);
        }
        catch
        {
            return string.Empty;
        }
    }

    private void SetEditorPlainText(string? text)
    {
        if (NoteEditor == null)
        {
            return;
        }

        // Keep a trailing newline so there's always a caret "line" to stand on.
        var value = string.IsNullOrEmpty(text)
            ? "\r"
            : text.Replace("\r\n", "\r").Replace("\n", "\r");

        // Example: "a\nb" becomes "a\rb" and then "a\rb\r"; empty or null text becomes just "\r".
        if (!value.EndsWith("\r", StringComparison.Ordinal))
        {
            value += "\r";
        }

        // Suppresses the length check for this programmatic load.
        isEditorUpdating = true;
        try
        {
            NoteEditor.Document.SetText(TextSetOptions.None, value);
        }
        catch
        {
            // Best-effort; keep editor responsive even if the host can't set text now.
        }
        finally
        {
            isEditorUpdating = false;
        }
    }

    private void AttachmentsScrollViewer_PointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
        if (sender is ScrollViewer scrollViewer)
        {
            var point = e.GetCurrentPoint(scrollViewer);
            var delta = point.Properties.MouseWheelDelta;
            // The vertical wheel drives horizontal scrolling; a positive delta moves left.
            // Example: offset 100 with delta 120 clamps from -20 to 0.
            var newOffset = Math.Clamp(scrollViewer.HorizontalOffset - delta, 0, scrollViewer.ScrollableWidth);
            scrollViewer.ChangeView(newOffset, null, null, disableAnimation: true);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Gets clipboard text content asynchronously.
    /// </summary>
    private async Task<string> TryGetClipboardTextAsync(DataPackageView view)
    {
        try
        {
            // Any failure becomes an empty string, which the paste handler skips.
            return await view.GetTextAsync();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Inserts text at the current caret position in the editor.
    /// </summary>
    private void InsertTextAtCaret(string text)
    {
        if (NoteEditor == null)
        {
            return;
        }

        try
        {
            NoteEditor.Document.Selection.SetText(TextSetOptions.None, text);
            // Collapses the selection to its end so the caret sits after the inserted text.
            NoteEditor.Document.Selection.StartPosition = NoteEditor.Document.Selection.EndPosition;
        }
        catch
        {
            // Best-effort insertion
        }
    }
}
