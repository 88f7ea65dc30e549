/*
 * Shows the app-wide quick-access folder list as cards and keeps it in sync with the database. On
 * first navigation it loads the items and makes sure each has a cached folder icon, re-extracting
 * any icon that is missing. Picking a folder saves a new item, puts it first in the list and
 * extracts its icon in the background. Tapping a card opens it or shows an error dialog, the
 * delete menu removes it, and a drag reorder writes each item's list position back as its sort
 * order.
 */
using MelnoRa.Models;
using MelnoRa.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

namespace MelnoRa.Views;

public sealed partial class QuickAccessPage : Microsoft.UI.Xaml.Controls.Page
{
    /// <summary>
    /// Reads the shared model held by App, so its items persist across navigations and are loaded
    /// only while the collection is empty.
    /// </summary>
    public AllQuickAccess quickAccessModel => App.QuickAccessModel;

    public QuickAccessPage()
    {
        InitializeComponent();
    }

    protected override async void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        if (quickAccessModel.Items.Count == 0)
        {
            await quickAccessModel.LoadItemsAsync();

            // A copy, so adding or deleting a folder while an icon loads does not break the loop.
            foreach (QuickAccessItem item in quickAccessModel.Items.ToList())
            {
                await EnsureQuickAccessIconAsync(item);
            }
        }
    }

    private async Task EnsureQuickAccessIconAsync(QuickAccessItem item)
    {
        // An Id of 0 is treated as an unsaved item, and without a path there is nothing to extract
        // an icon from, so both skip extraction and icon loading.
        if (item.Id == 0 || string.IsNullOrWhiteSpace(item.FilePath))
        {
            return;
        }

        // A cached icon is reused only when its path is set, the file still exists and it is not
        // in the legacy numeric cache form.
        if (string.IsNullOrWhiteSpace(item.IconPath)
            || !System.IO.File.Exists(item.IconPath)
            || IconExtractionService.IsLegacyNumericCachePath(item.IconPath))
        {
            string iconPath = await IconExtractionService.ExtractAndCacheFolderIconAsync(item.FilePath, item.Id);
            if (!string.IsNullOrWhiteSpace(iconPath))
            {
                item.IconPath = iconPath;

                // The database write runs on the thread pool so the UI thread is not held up.
                await Task.Run(() =>
                {
                    DatabaseService.UpdateQuickAccessIconPath(item.Id, iconPath);
                });
            }
        }

        // Every item that passes the first check reaches this line, whether its icon was just
        // extracted or reused.
        await item.LoadIconAsync();
    }

    private async void AddFileButton_Click(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        var picker = new Windows.Storage.Pickers.FolderPicker();
        // In a desktop app the picker must be tied to the main window's handle before it is shown.
        IntPtr hwnd = WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hwnd);

        picker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.Desktop;
        picker.FileTypeFilter.Add("*");

        var folder = await picker.PickSingleFolderAsync();
        if (folder != null)
        {
            var newItem = new QuickAccessItem
            {
                FilePath = folder.Path,
                FileName = folder.Name,
                FileType = "Folder",
                AddedDate = DateTime.Now.ToString("yyyy-MM-dd")
            };
            // Save runs before the background task, because that task reads newItem.Id for the
            // icon cache and the database update.
            newItem.Save();

            // The task is not awaited and any exception is swallowed, so a failed extraction
            // leaves the card without an icon.
            _ = Task.Run(async () =>
            {
                try
                {
                    string? iconPath = await IconExtractionService.ExtractAndCacheFolderIconAsync(folder.Path, newItem.Id);
                    if (iconPath != null)
                    {
                        DatabaseService.UpdateQuickAccessIconPath(newItem.Id, iconPath);
                        newItem.IconPath = iconPath;
                        // The icon is loaded on the page's UI thread through its dispatcher queue,
                        // not on the worker thread.
                        this.DispatcherQueue.TryEnqueue(async () =>
                        {
                            await newItem.LoadIconAsync();
                        });
                    }
                }
                catch (Exception)
                {
                }
            });
            // The card is added at once, and its icon appears later when the background task
            // finishes.
            quickAccessModel.Items.Insert(0, newItem);
        }
    }

    private async void QuickAccessCard_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // Each card's DataContext is its bound item, and taps on anything else are ignored.
        if ((sender as FrameworkElement)?.DataContext is not QuickAccessItem item)
            return;

        bool success = await item.OpenFileAsync();
        if (!success)
        {
            await ShowQuickAccessErrorAsync(item.FilePath);
        }
    }

    private async void QuickAccessDeleteMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The menu item carries its card's item in Tag.
        if (sender is FrameworkElement { Tag: QuickAccessItem item })
        {
            await item.DeleteAsync();
            quickAccessModel.Items.Remove(item);
        }
    }

    private void QuickAccessMoreButton_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // Marking the tap handled stops it from bubbling up to the card, which would open the
        // item.
        e.Handled = true;
    }

    private async Task ShowQuickAccessErrorAsync(string path)
    {
        var dialog = new ContentDialog
        {
            Title = "Cannot open file",
            Content = $"File does not exist or cannot be accessed.\n{path}",
            CloseButtonText = "OK",
            XamlRoot = this.XamlRoot
        };

        try
        {
            await dialog.ShowAsync();
        }
        finally
        {
            // The dialog is detached from the page's root in finally, so this also happens when
            // ShowAsync throws.
            dialog.XamlRoot = null;
        }
    }

    private void QuickAccessCard_PointerEntered(object sender, PointerRoutedEventArgs e)
    {
        if (sender is Border card &&
            FindChildByName(card, "HoverOverlay") is Border hoverOverlay)
        {
            hoverOverlay.Opacity = 1.0;
        }
    }

    private void QuickAccessCard_PointerExited(object sender, PointerRoutedEventArgs e)
    {
        if (sender is Border card &&
            FindChildByName(card, "HoverOverlay") is Border hoverOverlay)
        {
            hoverOverlay.Opacity = 0.0;
        }
    }

    /// <summary>
    /// Depth-first, pre-order search that skips the parent itself and returns the first match or
    /// null.
    /// </summary>
    private FrameworkElement? FindChildByName(DependencyObject parent, string name)
    {
        int childCount = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < childCount; i++)
        {
            var child = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is FrameworkElement element && element.Name == name)
            {
                return element;
            }

            var found = FindChildByName(child, name);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    private void QuickAccessGridView_DragItemsStarting(object sender, DragItemsStartingEventArgs e)
    {
        if (e.Items.Count > 0 && e.Items[0] is QuickAccessItem)
        {
            // The operation is set to Move only when the first dragged item is a quick-access
            // item.
            e.Data.RequestedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Move;
        }
    }

    private void QuickAccessGridView_DragItemsCompleted(ListViewBase sender, DragItemsCompletedEventArgs args)
    {
        // Clears the selection left over from the drag before the new order is saved.
        QuickAccessGridView.SelectedItem = null;
        SaveSortOrder();
    }

    private void SaveSortOrder()
    {
        // The snapshot is taken on the UI thread, and each item's index becomes its sort order:
        // the third card gets 2.
        var sortOrderUpdates = quickAccessModel.Items
            .Select((item, index) => (id: item.Id, sortOrder: index))
            .ToList();
        
        // Not awaited, and any exception is swallowed, so a failed write keeps the new order only
        // in memory.
        _ = Task.Run(() =>
        {
            try
            {
                DatabaseService.UpdateQuickAccessSortOrder(sortOrderUpdates);
            }
            catch (Exception)
            {
            }
        });
    }
}
