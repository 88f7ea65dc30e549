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
        // Selecting the first item navigates the frame to the notes page.
        NavView.SelectedItem = NotesItem;
    }

    private void NavView_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        Type? pageType = (args.SelectedItem as NavigationViewItem)?.Tag switch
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
