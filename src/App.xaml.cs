using System.Collections.Generic;
using System.Linq;
using MelnoRa.Models;
using MelnoRa.Services;
using MelnoRa.Views;
using Microsoft.UI.Xaml;

namespace MelnoRa;

/// <summary>
/// 应用入口：打开数据库，创建全局模型和主窗口。
/// </summary>
public partial class App : Application
{
    public static AllNotes NotesModel { get; private set; } = null!;
    public static AllAppLauncher AppLauncherModel { get; private set; } = null!;
    public static AllQuickAccess QuickAccessModel { get; private set; } = null!;
    public static Window MainWindow { get; private set; } = null!;

    /// <summary>
    /// Image viewers opened from the read view; each leaves the list when it closes.
    /// </summary>
    private readonly List<ImageViewerWindow> imageViewerWindows = new();

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // The tables must exist before the first page loads.
        DatabaseService.Initialize();

        // Created here, on the UI thread, so AllNotes takes this thread's context.
        NotesModel = new AllNotes();
        AppLauncherModel = new AllAppLauncher();
        QuickAccessModel = new AllQuickAccess();

        MainWindow = new MainWindow();
        MainWindow.Closed += (s, e) =>
        {
            // 主窗口关闭时一并关闭所有图片查看窗口
            foreach (var viewer in imageViewerWindows.ToList())
            {
                viewer.Close();
            }
        };
        MainWindow.Activate();
    }

    public void RegisterImageViewerWindow(ImageViewerWindow window)
    {
        imageViewerWindows.Add(window);
        window.Closed += (s, e) => imageViewerWindows.Remove(window);
    }
}
