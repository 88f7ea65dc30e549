/*
 * Shows the app's notes in a grid, with search, hover highlighting and drag reordering. Navigating
 * to the page loads notes into the shared App.NotesModel off the UI thread, then applies the
 * current search again. Each keystroke restarts a 300 ms timer, and the search runs when it fires.
 * A search filters a cached copy of all notes from DatabaseService and refills the shared Notes
 * collection, while an empty query reloads that collection through the model. After a drag, the
 * shown order is merged into the full database order on a background task, and the cache is
 * dropped so later searches see the new order.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Input;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using MelnoRa.Models;
using MelnoRa.Services;
using global::Windows.Storage;

namespace MelnoRa.Views
{
    public sealed partial class AllNotesPage : Page
    {
        /// <summary>
        /// Not a field: each access reads App.NotesModel, so the Notes collection this page clears,
        /// fills and reorders is the app-wide one.
        /// </summary>
        public AllNotes notesModel => App.NotesModel;
        private string currentSearchText = string.Empty;
        /// <summary>
        /// Set while LoadAllNotesAsync runs, so a second call made before the first finishes
        /// returns at once instead of loading twice.
        /// </summary>
        private bool _isLoading = false;
        private bool _hasLoadedOnce = false;
        private DispatcherTimer? _searchDebounceTimer;
        /// <summary>
        /// Full note list used only by non-empty searches; it is null until the first such search
        /// and is reset to null by SaveSortOrder so the next search reads the database again.
        /// </summary>
        private List<Note>? _allNotesCache = null;

        public AllNotesPage()
        {
            InitializeComponent();
        }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            
            // 检查是否需要加载
            if (!_hasLoadedOnce || notesModel.Notes.Count == 0)
            {
                // Loads on the first visit, and on later visits only if the shared collection is
                // empty, for example after a search matched nothing.
                await LoadAllNotesAsync();
                _hasLoadedOnce = true;
            }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            
            // 停止搜索防抖计时器
            if (_searchDebounceTimer != null)
            {
                // Stopping keeps a pending search from firing after the page is left; the next
                // keystroke builds a new timer.
                _searchDebounceTimer.Stop();
                _searchDebounceTimer = null;
            }
        }

        private async Task LoadAllNotesAsync()
        {
            if (_isLoading) return;

            _isLoading = true;

            try
            {
                // 显示加载覆盖层
                if (LoadingOverlay != null)
                {
                    LoadingOverlay.Visibility = Visibility.Visible;
                }

                // 使用后台任务加载笔记列表
                await Task.Run(() =>
                {
                    try
                    {
                        notesModel.LoadNotes();
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"[AllNotesPage] LoadAllNotes error: {ex.Message}");
                    }
                });

                // Runs after the background load, so the current search text is applied to the
                // freshly loaded notes; with no text it calls LoadNotes once more.
                ApplySearch();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[AllNotesPage] LoadAllNotesAsync error: {ex.Message}");
            }
            finally
            {
                // 隐藏加载覆盖层
                if (LoadingOverlay != null)
                {
                    LoadingOverlay.Visibility = Visibility.Collapsed;
                }
                _isLoading = false;
            }
        }

        private void SearchBox_TextChanged(AutoSuggestBox sender, AutoSuggestBoxTextChangedEventArgs args)
        {
            // Only typing starts a search; text set by code or by choosing a suggestion is
            // ignored.
            if (args.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
            {
                currentSearchText = sender.Text;
                
                // 防抖：延迟300ms执行搜索，避免频繁刷新
                _searchDebounceTimer?.Stop();
                // Each keystroke stops the previous timer and starts a new one, so the search runs
                // once, 300 ms after the last key: three letters typed 100 ms apart fire one
                // search, 500 ms after the first letter.
                _searchDebounceTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(300)
                };
                _searchDebounceTimer.Tick += (s, e) =>
                {
                    // Stopping inside the handler makes the timer fire once; otherwise it would
                    // tick every 300 ms.
                    _searchDebounceTimer?.Stop();
                    ApplySearch();
                };
                _searchDebounceTimer.Start();
            }
        }

        private async void ApplySearch()
        {
            if (string.IsNullOrWhiteSpace(currentSearchText))
            {
                // An empty or whitespace-only query shows every note again through the model and
                // leaves the cache untouched.
                notesModel.LoadNotes();
                return;
            }

            // 如果没有缓存，先加载所有笔记
            if (_allNotesCache == null)
            {
                _allNotesCache = await Task.Run(() =>
                {
                    try
                    {
                        return DatabaseService.GetAllNotes();
                    }
                    catch
                    {
                        // This empty list is stored in the cache too, so after a failed read
                        // searches find nothing until SaveSortOrder resets it.
                        return new List<Note>();
                    }
                });
            }

            // 按空格分割搜索词，任意一个词匹配即可
            var searchTerms = currentSearchText.ToLowerInvariant()
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            // 使用 LINQ 进行匹配搜索
            var filteredNotes = _allNotesCache.Where(note =>
            {
                // Matching is a case-insensitive substring test on the note text, and any one term
                // is enough: the query "Buy  MILK" gives the terms buy and milk, so a note reading
                // "milk run" is kept; a note with null text matches nothing.
                var noteText = (note.Text ?? string.Empty).ToLowerInvariant();
                return searchTerms.Any(term => noteText.Contains(term));
            }).ToList();

            // 在 UI 线程更新集合并加载附件
            notesModel.Notes.Clear();
            foreach (var note in filteredNotes)
            {
                // Attachments load for each match before it joins the collection, so its card is
                // bound with them; the method is only called from UI-thread handlers.
                note.LoadAttachments(); // 在 UI 线程加载附件
                notesModel.Notes.Add(note);
            }
        }

        private void NewNoteButton_Click(object sender, RoutedEventArgs e)
        {
            Frame.Navigate(typeof(NotePage));
        }

        private void NoteCard_Tapped(object sender, TappedRoutedEventArgs e)
        {
            // The card's DataContext is the bound Note, and taps on anything else are ignored; the
            // same Note object is passed to NoteViewPage.
            if (sender is FrameworkElement element && element.DataContext is Note note)
            {
                // 如果还没有加载附件，先加载（在导航前加载，避免在新页面加载造成延迟）
                if (!note.AttachmentsLoaded)
                {
                    note.LoadAttachments();
                }
                // 导航到笔记查看页面
                Frame.Navigate(typeof(NoteViewPage), note);
            }
        }

        /// <summary>
        /// The hover layer is looked up by name under the card Border on every pointer event and
        /// shown with opacity 1; PointerExited sets it back to 0.
        /// </summary>
        private void NoteCard_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            if (sender is Border border)
            {
                // 查找悬停层并设置透明度
                var hoverOverlay = FindChildByName(border, "HoverOverlay") as Border;
                if (hoverOverlay != null)
                {
                    hoverOverlay.Opacity = 1.0;
                }
            }
        }

        private void NoteCard_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            if (sender is Border border)
            {
                // 查找悬停层并设置透明度
                var hoverOverlay = FindChildByName(border, "HoverOverlay") as Border;
                if (hoverOverlay != null)
                {
                    hoverOverlay.Opacity = 0.0;
                }
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree below parent, which is itself not checked; it
        /// returns the first FrameworkElement whose Name matches, or null, and searches each
        /// child's subtree before moving to the next sibling.
        /// </summary>
        private FrameworkElement? FindChildByName(DependencyObject parent, string name)
        {
            var childCount = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childCount; i++)
            {
                var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is FrameworkElement fe && fe.Name == name)
                {
                    return fe;
                }
                var result = FindChildByName(child, name);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }

        private void NotesGridView_DragItemsStarting(object sender, DragItemsStartingEventArgs e)
        {
            // 设置拖拽数据包
            if (e.Items.Count > 0 && e.Items[0] is Note)
            {
                // Only a drag whose first item is a Note is marked as a move; other drags are left
                // unchanged.
                e.Data.RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
            }
        }

        private void NotesGridView_DragItemsCompleted(ListViewBase sender, DragItemsCompletedEventArgs args)
        {
            // The drop has already reordered the shared Notes collection, which SaveSortOrder
            // reads; the selection the drag left behind is cleared first.
            NotesGridView.SelectedItem = null;
            
            // 保存排序顺序到数据库
            SaveSortOrder();
        }
        /// <summary>
        /// Captures the shown order on the UI thread, then writes to the database on a task that is
        /// not awaited, so the method returns before the write; errors there are only logged.
        /// </summary>
        private void SaveSortOrder()
        {
            // 收集所有笔记的ID和新的排序顺序
            var sortOrderUpdates = notesModel.Notes
                .Select((note, index) => (note.Id, index))
                .ToList();
            // The next search reads the new order, not the notes as they were at the first search.
            _allNotesCache = null;
            
            // 在后台线程更新数据库
            Task.Run(() =>
            {
                try
                {
                    // A search shows only some notes: they take the places they held among all
                    // notes, so the hidden notes keep theirs.
                    var shownIds = new Queue<long>(sortOrderUpdates.Select(update => update.Id));
                    var shown = shownIds.ToHashSet();
                    // Example: the database lists A, B, C, D, and a search shows B and D, dragged
                    // into the order D, B. The queue holds D, B, and walking A, B, C, D gives
                    // (A,0), (D,1), (C,2), (B,3), so only the two shown slots change. With no
                    // search every note is shown, so the result is just the shown order.
                    sortOrderUpdates = DatabaseService.GetAllNotes()
                        .Select((note, index) => (shown.Contains(note.Id) ? shownIds.Dequeue() : note.Id, index))
                        .ToList();
                    // Each pair holds a note id and its new index among all notes.
                    DatabaseService.UpdateNotesSortOrder(sortOrderUpdates);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"[AllNotesPage] SaveSortOrder error: {ex.Message}");
                }
            });
        }
    }
}
