/*
 * Shows a grid of launchable programs and keeps it in step with storage. On first navigation it
 * loads the saved items into the app-wide model and makes sure each has a cached icon. The user
 * can add an .exe through a file picker, start one by tapping its card, delete it from a menu or
 * reorder by drag. Database writes for icon paths and sort order run through DatabaseService,
 * mostly on the thread pool. Card sizes are recomputed on load and on width changes so the grid
 * stays two columns wide.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelnoRa.Models;
using MelnoRa.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace MelnoRa.Views
{
    public sealed partial class AppLauncherPage : Page
    {
        /// <summary>
        /// Layout constants for UpdateGridItemSize; the two default sizes also fix the card aspect
        /// ratio of 130:168.
        /// </summary>
        private const int PreferredColumnCount = 2;
        private const double DefaultItemWidth = 168;
        private const double DefaultItemHeight = 130;
        private const double MinItemWidth = 120;
        private const double GridViewHorizontalPadding = 8;
        private const double ItemContainerHorizontalMargin = 8;

        /// <summary>
        /// The App-level instance, so the loaded items outlive this page and survive navigating
        /// away and back.
        /// </summary>
        public AllAppLauncher appLauncherModel => App.AppLauncherModel;

        public AppLauncherPage()
        {
            InitializeComponent();
        }

        protected override async void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // Loading only when the list is empty means a return visit reuses the items already in
            // memory; icons are then handled one at a time, in list order.
            if (appLauncherModel.Items.Count == 0)
            {
                await appLauncherModel.LoadItemsAsync();
                // A copy, so adding or deleting an app while an icon loads does not break the loop.
                foreach (var item in appLauncherModel.Items.ToList())
                {
                    await EnsureAppLauncherIconAsync(item);
                }
            }
        }

        private async Task EnsureAppLauncherIconAsync(AppLauncherItem item)
        {
            // Id 0 is treated as not yet stored, so nothing is cached or written for it; an item
            // without a path has nothing to extract from.
            if (item.Id == 0 || string.IsNullOrWhiteSpace(item.AppPath))
            {
                return;
            }

            // A missing, deleted or legacy-format cached icon triggers a fresh extraction;
            // otherwise the existing file is reused.
            bool needsExtraction = string.IsNullOrWhiteSpace(item.IconPath)
                || !File.Exists(item.IconPath)
                || IconExtractionService.IsLegacyNumericCachePath(item.IconPath);

            if (needsExtraction)
            {
                var iconPath = await IconExtractionService.ExtractAndCacheIconAsync(item.AppPath, item.Id);
                // On an empty result the old IconPath is kept and the database is left unchanged,
                // but LoadIconAsync still runs below.
                if (!string.IsNullOrWhiteSpace(iconPath))
                {
                    item.IconPath = iconPath;
                    // The database write runs on the thread pool so the UI thread is not held
                    // while the path is stored.
                    await Task.Run(() => DatabaseService.UpdateAppLauncherIconPath(item.Id, iconPath));
                }
            }

            await item.LoadIconAsync();
        }

        private async void AddAppButton_Click(object sender, RoutedEventArgs e)
        {
            var picker = new FileOpenPicker();
            var hwnd = WindowNative.GetWindowHandle(App.MainWindow);
            // Desktop WinUI apps must tie a picker to a window handle before showing it.
            InitializeWithWindow.Initialize(picker, hwnd);

            picker.ViewMode = PickerViewMode.List;
            picker.SuggestedStartLocation = PickerLocationId.Desktop;
            picker.FileTypeFilter.Add(".exe");

            var file = await picker.PickSingleFileAsync();
            // A null result means the user cancelled, and nothing is added.
            if (file != null)
            {
                var newItem = new AppLauncherItem
                {
                    AppPath = file.Path,
                    AppName = Path.GetFileNameWithoutExtension(file.Name),
                    AppType = "Application",
                    AddedDate = DateTime.Now.ToString("yyyy-MM-dd")
                };

                newItem.Save();

                // 后台提取图标（不阻塞保存）
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Extraction and the database write run off the UI thread; TryEnqueue
                        // below returns to the UI thread only to load the image.
                        var iconPath = await IconExtractionService.ExtractAndCacheIconAsync(file.Path, newItem.Id);
                        if (iconPath != null)
                        {
                            DatabaseService.UpdateAppLauncherIconPath(newItem.Id, iconPath);
                            newItem.IconPath = iconPath;
                            // 确保在UI线程更新
                            DispatcherQueue.TryEnqueue(async () =>
                            {
                                await newItem.LoadIconAsync();
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"图标提取失败: {ex.Message}");
                    }
                });

                // The new card is placed at the top of the grid right away, without waiting for
                // its icon.
                appLauncherModel.Items.Insert(0, newItem);
            }
        }

        private void AppLauncherCard_Tapped(object sender, TappedRoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is AppLauncherItem appLauncherItem)
            {
                // LaunchApp reports failure as false, which here leads to a dialog naming the
                // path.
                var success = appLauncherItem.LaunchApp();
                if (!success)
                {
                    // 显示错误提示
                    ShowErrorDialog(appLauncherItem.AppPath);
                }
            }
        }

        private async void AppLauncherDeleteMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.Tag is AppLauncherItem appLauncherItem)
            {
                // The item is deleted from storage first and only then removed from the visible
                // list.
                await appLauncherItem.DeleteAsync();
                appLauncherModel.Items.Remove(appLauncherItem);
            }
        }

        private void AppLauncherMoreButton_Tapped(object sender, TappedRoutedEventArgs e)
        {
            // 阻止事件冒泡到卡片，避免触发启动
            e.Handled = true;
        }

        private async void ShowErrorDialog(string appPath)
        {
            var dialog = new ContentDialog
            {
                Title = "Cannot launch app",
                Content = $"Application does not exist or cannot be accessed.\n{appPath}",
                CloseButtonText = "OK",
                XamlRoot = this.XamlRoot
            };

            try
            {
                await dialog.ShowAsync();
            }
            finally
            {
                // Clearing XamlRoot in finally detaches the dialog from the page once it closes,
                // even if ShowAsync throws.
                dialog.XamlRoot = null;
            }
        }

        /// <summary>
        /// 卡片悬停进入 - 显示遮罩
        /// </summary>
        private void AppLauncherCard_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            if (sender is Border border)
            {
                // 通过 Visual Tree 找到 HoverOverlay 并设置 Opacity
                var overlay = FindChildByName(border, "HoverOverlay") as Border;
                if (overlay != null)
                {
                    overlay.Opacity = 1;
                }
            }
        }

        /// <summary>
        /// 卡片悬停离开 - 隐藏遮罩
        /// </summary>
        private void AppLauncherCard_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            if (sender is Border border)
            {
                // 通过 Visual Tree 找到 HoverOverlay 并设置 Opacity
                var overlay = FindChildByName(border, "HoverOverlay") as Border;
                if (overlay != null)
                {
                    overlay.Opacity = 0;
                }
            }
        }

        /// <summary>
        /// 通过名称查找子元素
        /// </summary>
        private FrameworkElement? FindChildByName(DependencyObject parent, string name)
        {
            // Depth-first search that checks each child before descending into it, so the first
            // match in that order wins; it returns null if no element has the name.
            int childCount = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childCount; i++)
            {
                var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is FrameworkElement element && element.Name == name)
                {
                    return element;
                }

                var result = FindChildByName(child, name);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        /// <summary>
        /// 开始拖拽项目时，将操作设置为移动。
        /// </summary>
        private void AppLauncherGridView_DragItemsStarting(object sender, DragItemsStartingEventArgs e)
        {
            // 仅对 AppLauncherItem 设置移动操作
            if (e.Items.Count > 0 && e.Items[0] is AppLauncherItem)
            {
                // Only the first dragged item is checked.
                e.Data.RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
            }
        }

        /// <summary>
        /// 拖拽完成后保存排序
        /// </summary>
        private void AppLauncherGridView_DragItemsCompleted(Microsoft.UI.Xaml.Controls.ListViewBase sender, Microsoft.UI.Xaml.Controls.DragItemsCompletedEventArgs args)
        {
            // 清除任何选择状态
            AppLauncherGridView.SelectedItem = null;
            // 保存新的排序
            SaveSortOrder();
        }

        private void AppLauncherGridView_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateGridItemSize();
            // If the panel or its width is not ready yet, the first call returns early; the queued
            // call tries again later on the UI thread.
            DispatcherQueue.TryEnqueue(UpdateGridItemSize);
        }

        private void AppLauncherGridView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Height-only changes and sub-pixel width jitter are ignored, since only the width
            // affects the card size.
            if (Math.Abs(e.NewSize.Width - e.PreviousSize.Width) > 0.5)
            {
                UpdateGridItemSize();
            }
        }

        private void UpdateGridItemSize()
        {
            // Before the items panel exists, or while the width is still zero, there is nothing to
            // size.
            if (AppLauncherGridView.ItemsPanelRoot is not ItemsWrapGrid itemsWrapGrid || AppLauncherGridView.ActualWidth <= 0)
            {
                return;
            }

            // Keep the classic grid exactly two columns wide in portrait/desktop; smaller
            // windows scale the fixed-height cards down instead of switching to one column.
            var availableWidth = Math.Max(0, AppLauncherGridView.ActualWidth - GridViewHorizontalPadding);
            var columnWidth = availableWidth / PreferredColumnCount;
            // Example: ActualWidth 400 gives available width 392 and columns 196, so max(120, 188)
            // = 188, the width is capped at 168 and the height is 130. At ActualWidth 200, the
            // column is 96, so max(120, 88) = 120, and the height is round(120 × 130/168) = 93.
            var maxItemWidth = Math.Max(MinItemWidth, columnWidth - ItemContainerHorizontalMargin);
            var itemWidth = Math.Min(DefaultItemWidth, maxItemWidth);
            var itemHeight = Math.Round(itemWidth * (DefaultItemHeight / DefaultItemWidth));

            itemsWrapGrid.ItemWidth = itemWidth;
            itemsWrapGrid.ItemHeight = itemHeight;
            // Pins the grid to two columns however wide the view becomes.
            itemsWrapGrid.MaximumRowsOrColumns = PreferredColumnCount;
        }

        private void SaveSortOrder()
        {
            // The order is taken on the UI thread before Task.Run, so the background write never
            // touches the collection. Example: items with ids 7 then 3 become the pairs (7, 0) and
            // (3, 1).
            var sortOrderUpdates = appLauncherModel.Items.Select((item, index) => (item.Id, index)).ToList();

            _ = Task.Run(() =>
            {
                try
                {
                    // Failures are only written to debug output; the on-screen order stays as
                    // dragged even if it was not stored.
                    DatabaseService.UpdateAppLauncherSortOrder(sortOrderUpdates);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"保存排序失败: {ex.Message}");
                }
            });
        }
    }
}
