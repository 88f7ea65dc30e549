/*
 * Shows one note read-only, with its text, its image attachments and actions to edit, delete, copy
 * and open images. OnNavigatedTo takes the Note parameter, loads its attachments and fills the
 * text block. It then queues a layout pass, which also runs on Loaded. That pass picks how many
 * image rows (1 to 3) fit in a fixed page height next to the text, publishes the choice through
 * MaxImageRows and PropertyChanged, and sizes the attachment ScrollViewer and the borders to
 * match. Tap handlers copy to the clipboard or open a viewer window, and each reports through a
 * sliding toast. The wheel handlers turn mouse-wheel input into manual scrolling, which is
 * horizontal when only one image row is shown.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Streams;
using MelnoRa.Models;
using MelnoRa.Services;

namespace MelnoRa.Views;

public sealed partial class NoteViewPage : Page, INotifyPropertyChanged
{
    /// <summary>
    /// Starts as an empty Note so HasAttachments and the handlers have an object before navigation;
    /// OnNavigatedTo replaces it when the parameter is a Note.
    /// </summary>
    private Note noteModel = new();
    /// <summary>
    /// True when the note text has any non-whitespace character; it decides which branch of the
    /// layout pass runs.
    /// </summary>
    private bool _hasText;
    /// <summary>
    /// Starts at 1, which matches the horizontal scroll setup done in the constructor.
    /// </summary>
    private int _maxImageRows = 1;

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool HasAttachments => noteModel.HasAttachments;

    /// <summary>
    /// Only CalculateImageAreaLayout sets this, and it notifies only on a real change; the
    /// attachment wheel handler reads it to choose horizontal or vertical scrolling.
    /// </summary>
    public int MaxImageRows
    {
        get => _maxImageRows;
        private set
        {
            if (_maxImageRows != value)
            {
                _maxImageRows = value;
                OnPropertyChanged(nameof(MaxImageRows));
            }
        }
    }

    // 页面布局常量计算
    private const double PageContentHeight = 488.0;
    private const double ImageBorderPadding = 24.0;
    private const double ImagesTitleHeight = 22.0;
    private const double ButtonAreaHeight = 44.0;
    private const double RowSpacing = 24.0;
    private const double TextBorderOverhead = 26.0; // 文本区边框和padding：6+10+10
    /// <summary>
    /// Together with ImageRowSpacing, these feed CalculateImageAreaHeight, whose results are
    /// compared against the space left in PageContentHeight.
    /// </summary>
    private const double ImageRowHeight = 110.0;
    private const double ImageRowSpacing = 8.0;
    private const double MinTextAreaHeight = 0.0;
    private const double ShortTextAreaHeight = 70.0; // 1行文字的高度（动态）

    public NoteViewPage()
    {
        InitializeComponent();
        
        Loaded += NoteViewPage_Loaded;
        
        // Sets the single-row scrolling mode until the first layout pass decides the real row
        // count.
        if (AttachmentsScrollViewer != null)
        {
            AttachmentsScrollViewer.HorizontalScrollMode = ScrollMode.Enabled;
            AttachmentsScrollViewer.VerticalScrollMode = ScrollMode.Disabled;
        }
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        // Any other parameter leaves the empty default Note and the page unfilled.
        if (e.Parameter is Note note)
        {
            noteModel = note;
            // Attachments must be loaded here, before the queued layout pass reads the attachment
            // list and its count.
            noteModel.LoadAttachments();

            NoteTextBlock.Text = noteModel.Text;

            _hasText = !string.IsNullOrWhiteSpace(noteModel.Text);

            // The pass is queued at low priority rather than run now, so NoteTextBlock can be
            // measured with the new text first; its ActualHeight chooses between the short, medium
            // and long text branches.
            DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low,
                () => { CalculateImageAreaLayout(); });
        }
    }

    /// <summary>
    /// This second pass may run before or after the queued one; the later result stands, and
    /// MaxImageRows notifies only if the value changes.
    /// </summary>
    private void NoteViewPage_Loaded(object sender, RoutedEventArgs e)
    {
        CalculateImageAreaLayout();
    }

    private void CalculateImageAreaLayout()
    {
        // With no attachments nothing is resized, and the sizes from the markup remain.
        if (!HasAttachments)
            return;

        int attachmentCount = noteModel.Attachments.Count;
        int itemsPerRow = 2;
        // Two items per row, capped at 3 rows: 1 attachment gives 1, 5 gives ceil(2.5)=3, and 7
        // gives 4, clamped to 3.
        int maxPossibleRows = (int)Math.Ceiling(attachmentCount / (double)itemsPerRow);
        maxPossibleRows = Math.Clamp(maxPossibleRows, 1, 3);

        // This fixed 114 is taken out of PageContentHeight along with the text area, leaving the
        // height images may use.
        double imageAreaOverhead = 114.0;

        double textAreaHeight;
        int bestRows;

        if (!_hasText)
        {
            if (!HasAttachments)
            {
                textAreaHeight = 0;
                bestRows = 1;
            }
            else
            {
                textAreaHeight = 0;
                // 488-114=374 is available; 3 rows need 316, so three rows are used when there are
                // at least 5 attachments, and two rows (228) when there are 3 or 4.
                var availableForImages = PageContentHeight - imageAreaOverhead;
                
                if (maxPossibleRows >= 3 && availableForImages >= CalculateImageAreaHeight(3))
                    bestRows = 3;
                else if (maxPossibleRows >= 2 && availableForImages >= CalculateImageAreaHeight(2))
                    bestRows = 2;
                else
                    bestRows = 1;
            }
        }
        else
        {
            if (!HasAttachments)
            {
                textAreaHeight = 432.0;
                bestRows = 1;
            }
            else
            {
                // Falls back to 0 if the element is null, which counts as short text.
                double actualTextHeight = NoteTextBlock?.ActualHeight ?? 0;
                bool isShortText = actualTextHeight <= 80.0;
                
                if (isShortText)
                {
                    // 70+26=96 is reserved for text, leaving 488-96-114=278. That is below 316 but
                    // at least 228, so with these constants the result is
                    // Math.Min(maxPossibleRows, 2).
                    textAreaHeight = ShortTextAreaHeight + TextBorderOverhead;
                    double availableForImages = PageContentHeight - textAreaHeight - imageAreaOverhead;
                    if (availableForImages >= CalculateImageAreaHeight(3))
                        bestRows = Math.Min(maxPossibleRows, 3);
                    else if (availableForImages >= CalculateImageAreaHeight(2))
                        bestRows = Math.Min(maxPossibleRows, 2);
                    else
                        bestRows = 1;
                }
                else if (actualTextHeight <= 200)
                {
                    // Medium text allows up to two rows; with two rows the text gets
                    // 488-228-114=146, and with one row it gets 488-110-114=264.
                    bestRows = Math.Min(maxPossibleRows, 2);
                    double imageAreaHeight = CalculateImageAreaHeight(bestRows);
                    textAreaHeight = PageContentHeight - imageAreaHeight - imageAreaOverhead;
                }
                else
                {
                    // Long text keeps a single row, so the text gets 488-110-114=264.
                    bestRows = 1;
                    double imageAreaHeight = CalculateImageAreaHeight(bestRows);
                    textAreaHeight = PageContentHeight - imageAreaHeight - imageAreaOverhead;
                }
            }
        }

        if (MaxImageRows != bestRows)
        {
            MaxImageRows = bestRows;
        }

        double actualImageAreaHeight = CalculateImageAreaHeight(bestRows);

        // 关键：AttachmentsScrollViewer的MaxHeight是图片区域内的限制，不包括父Border的padding(12+12=24)和标题高度(22+12=34)
        // 图片区域内的ScrollViewer高度 = actualImageAreaHeight
        if (AttachmentsScrollViewer != null)
        {
            // MaxHeight limits the viewer to exactly the chosen rows. One row scrolls only
            // horizontally and more rows scroll only vertically, in step with the wheel handler's
            // check of MaxImageRows.
            AttachmentsScrollViewer.MaxHeight = actualImageAreaHeight;

            if (bestRows == 1)
            {
                AttachmentsScrollViewer.HorizontalScrollMode = ScrollMode.Enabled;
                AttachmentsScrollViewer.VerticalScrollMode = ScrollMode.Disabled;
                AttachmentsScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
                AttachmentsScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
            }
            else
            {
                AttachmentsScrollViewer.HorizontalScrollMode = ScrollMode.Disabled;
                AttachmentsScrollViewer.VerticalScrollMode = ScrollMode.Enabled;
                AttachmentsScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                AttachmentsScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            }
        }

        // 图片区域Border高度（固定，用于布局计算）= 标题22 + padding12 + padding12 + gap8 + 图片区域高度
        // 标题22 + padding12 + padding12 + gap8 = 54
        if (HasAttachments)
        {
            if (ImagesBorder != null)
            {
                // For example, two rows give 54+228=282.
                double borderHeight = 54.0 + actualImageAreaHeight;
                ImagesBorder.Height = borderHeight;
            }
            if (TextBorder != null)
            {
                // NaN lets the text border size itself, and the Min and Max values remove any
                // limit that was set earlier.
                TextBorder.Height = double.NaN;
                TextBorder.MinHeight = MinTextAreaHeight;
                TextBorder.MaxHeight = double.PositiveInfinity;
            }
        }
        else if (TextBorder != null)
        {
            TextBorder.Height = double.NaN;
            TextBorder.MinHeight = MinTextAreaHeight;
            TextBorder.MaxHeight = double.PositiveInfinity;
        }
    }

    /// <summary>
    /// 计算图片区域总高度（行高 + 间距）
    /// </summary>
    private double CalculateImageAreaHeight(int rows)
    {
        // Zero or negative rows are treated as one row, and any count above 3 uses the same
        // formula as 3, so 4 rows give 440+24-30=434.
        if (rows <= 0) return ImageRowHeight;

        if (rows == 1)
        {
            // 1行: 行高110
            return ImageRowHeight;
        }
        else if (rows == 2)
        {
            // 2行: 行高110*2=220 + 间距8 = 228
            return rows * ImageRowHeight + (rows - 1) * ImageRowSpacing;
        }
        else
        {
            // 3行: 行高110*3=330 + 间距8*2 - 30 = 316
            return rows * ImageRowHeight + (rows - 1) * ImageRowSpacing - 30;
        }
    }

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // Callers here pass the property name explicitly; the CallerMemberName default applies
        // only when it is omitted.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // With no back history the button does nothing.
        if (Frame.CanGoBack)
            Frame.GoBack();
    }

    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
        // The same Note instance is passed on, so the edit page works on the object shown here.
        Frame.Navigate(typeof(NotePage), noteModel);
    }

    private async void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        // WinUI 3 needs XamlRoot set on a ContentDialog before it can be shown.
        var dialog = new ContentDialog
        {
            Title = "删除便签",
            Content = "确定要删除这条便签吗？",
            PrimaryButtonText = "删除",
            CloseButtonText = "取消",
            XamlRoot = XamlRoot
        };

        var result = await dialog.ShowAsync();
        // Delete runs only on the primary button; closing or cancelling the dialog leaves the note
        // untouched.
        if (result == ContentDialogResult.Primary)
        {
            noteModel.Delete();
            if (Frame.CanGoBack)
                Frame.GoBack();
        }
    }

    private async void TextBorder_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // Errors are caught inside CopyTextToClipboard, so this async void handler does not let
        // them escape.
        await CopyTextToClipboard();
    }

    private void ImageBorder_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // Only a Border whose Tag holds a NoteAttachment reacts; other senders are ignored.
        if (sender is Border border && border.Tag is NoteAttachment attachment)
        {
            OpenImageViewer(attachment);
        }
    }

    private async void ImageBorder_RightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (sender is Border border && border.Tag is NoteAttachment attachment)
        {
            await CopyImageToClipboard(attachment);
        }
    }

    private void OpenImageViewer(NoteAttachment attachment)
    {
        try
        {
            // A resolved path that is empty or points to no file shows a toast and opens no
            // window.
            var resolved = AttachmentStorageService.ResolveStoredPath(attachment.StoredPath);
            if (string.IsNullOrEmpty(resolved) || !System.IO.File.Exists(resolved))
            {
                // This synchronous method starts the toast without waiting for it.
                _ = ShowToastAsync("Image file not found");
                return;
            }

            // The ids are cast to int for the viewer window's constructor.
            var viewer = new ImageViewerWindow(
                resolved,
                (int)noteModel.Id,
                (int)attachment.Id
            );

            // The window is registered with the App only when the current Application is that App
            // type; it is activated either way.
            if (Microsoft.UI.Xaml.Application.Current is App app)
            {
                app.RegisterImageViewerWindow(viewer);
            }

            viewer.Activate();
        }
        catch (Exception ex)
        {
            _ = ShowToastAsync($"Failed to open image: {ex.Message}");
        }
    }

    private async Task CopyTextToClipboard()
    {
        try
        {
            // Whitespace-only text counts as empty, and the clipboard is left unchanged.
            if (string.IsNullOrWhiteSpace(noteModel.Text))
            {
                await ShowToastAsync("No text to copy");
                return;
            }

            var dataPackage = new DataPackage();
            dataPackage.SetText(noteModel.Text);
            Clipboard.SetContent(dataPackage);

            await ShowToastAsync("Text copied successfully");
        }
        catch (Exception ex)
        {
            await ShowToastAsync($"Failed to copy: {ex.Message}");
        }
    }

    private async Task CopyImageToClipboard(NoteAttachment attachment)
    {
        try
        {
            var path = AttachmentStorageService.ResolveStoredPath(attachment.StoredPath);
            
            // An empty path and a missing file are checked separately so each gets its own
            // message.
            if (string.IsNullOrEmpty(path))
            {
                await ShowToastAsync("Image path is invalid");
                return;
            }

            if (!System.IO.File.Exists(path))
            {
                await ShowToastAsync("Image file not found");
                return;
            }

            // The bitmap is handed over as a stream reference to the file instead of decoded image
            // data.
            var storageFile = await StorageFile.GetFileFromPathAsync(path);
            var streamReference = RandomAccessStreamReference.CreateFromFile(storageFile);

            var imageDataPackage = new DataPackage();
            imageDataPackage.SetBitmap(streamReference);
            Clipboard.SetContent(imageDataPackage);

            await ShowToastAsync("Copied successfully");
        }
        catch (Exception ex)
        {
            await ShowToastAsync($"Failed to copy: {ex.Message}");
        }
    }

    private async Task ShowToastAsync(string message)
    {
        // Each call replaces the message, slides ToastTransform.Y from -120 to 0 over 300 ms,
        // holds 2 s, slides back out, and collapses the toast after the 300 ms exit, about 2.6 s
        // in all.
        ToastText.Text = message;
        ToastNotification.Visibility = Visibility.Visible;

        var slideIn = new DoubleAnimation
        {
            From = -120,
            To = 0,
            Duration = TimeSpan.FromMilliseconds(300),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };

        var storyboard = new Storyboard();
        storyboard.Children.Add(slideIn);
        Storyboard.SetTarget(slideIn, ToastTransform);
        Storyboard.SetTargetProperty(slideIn, "Y");
        storyboard.Begin();

        await Task.Delay(2000);

        var slideOut = new DoubleAnimation
        {
            From = 0,
            To = -120,
            Duration = TimeSpan.FromMilliseconds(300),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };

        var storyboardOut = new Storyboard();
        storyboardOut.Children.Add(slideOut);
        Storyboard.SetTarget(slideOut, ToastTransform);
        Storyboard.SetTargetProperty(slideOut, "Y");
        storyboardOut.Begin();

        // Collapsing only after this wait lets the slide-out animation finish while the toast is
        // still visible.
        await Task.Delay(300);
        ToastNotification.Visibility = Visibility.Collapsed;
    }

    private void TextScrollViewer_PointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
        if (sender is ScrollViewer scrollViewer)
        {
            // Subtracting the delta makes wheel-up (positive delta) move toward offset 0, and
            // clamping to 0..ScrollableHeight keeps the target in range.
            var delta = e.GetCurrentPoint(scrollViewer).Properties.MouseWheelDelta;
            var newOffset = scrollViewer.VerticalOffset - delta;
            var maxOffset = scrollViewer.ScrollableHeight;
            newOffset = Math.Clamp(newOffset, 0, maxOffset);
            scrollViewer.ChangeView(null, newOffset, null, disableAnimation: false);
            // Marking the event handled stops it from also scrolling a parent element.
            e.Handled = true;
        }
    }

    private void AttachmentsScrollViewer_PointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
        // 鼠标滚轮事件：如果是单图模式(1行)，滚轮滚动变为水平滚动；否则纵向滚动
        if (sender is ScrollViewer scrollViewer)
        {
            var delta = e.GetCurrentPoint(scrollViewer).Properties.MouseWheelDelta;
            
            if (MaxImageRows == 1)
            {
                // 单图模式：滚轮方向变为水平方向
                // 向上滚动(delta > 0)→ 水平向左移动(减小HorizontalOffset)
                // 向下滚动(delta < 0)→ 水平向右移动(增加HorizontalOffset)
                var newOffset = scrollViewer.HorizontalOffset - delta;
                var maxOffset = scrollViewer.ScrollableWidth;
                newOffset = Math.Clamp(newOffset, 0, maxOffset);
                // For example, offset 100 with delta -120 gives 220, limited to ScrollableWidth;
                // horizontal moves skip animation, while the vertical branch animates.
                scrollViewer.ChangeView(newOffset, null, null, disableAnimation: true);
                e.Handled = true;
            }
            else
            {
                // 多行模式：滚轮为纵向滚动
                var newOffset = scrollViewer.VerticalOffset - delta;
                var maxOffset = scrollViewer.ScrollableHeight;
                newOffset = Math.Clamp(newOffset, 0, maxOffset);
                scrollViewer.ChangeView(null, newOffset, null, disableAnimation: false);
                e.Handled = true;
            }
        }
    }
}
