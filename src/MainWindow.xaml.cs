using System;
using MelnoRa.Views;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace MelnoRa;

/// <summary>
/// 主窗口：左侧导航切换三个页面，页面都在同一个 Frame 中导航。
/// </summary>
public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        NavView.SelectedItem = NotesItem;
        ContentFrame.Navigate(typeof(AllNotesPage));
    }

    /// <summary>
    /// Invoked also for the selected item, so it leads back to a section's first page from its
    /// editor or read view.
    /// </summary>
    private void NavView_ItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
    {
        Type? pageType = args.InvokedItemContainer?.Tag switch
        {
            "Notes" => typeof(AllNotesPage),
            "AppLauncher" => typeof(AppLauncherPage),
            "QuickAccess" => typeof(QuickAccessPage),
            _ => null
        };

        if (pageType != null && ContentFrame.CurrentSourcePageType != pageType)
        {
            ContentFrame.Navigate(pageType);
        }
    }
}
