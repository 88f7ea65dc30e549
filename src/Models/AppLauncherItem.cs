/*
 * Represents one launcher program row and the actions on it. Save inserts the row and takes the
 * new id, LaunchApp starts the program, DeleteAsync removes the row and the cached icon, and
 * LoadIconAsync turns IconPath into a bitmap. IconSource raises PropertyChanged when it is set, so
 * a bound view updates when the icon finishes loading after the item is already shown.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using MelnoRa.Services;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace MelnoRa.Models;

/// <summary>
/// 应用启动器中的一个程序。
/// </summary>
public class AppLauncherItem : INotifyPropertyChanged
{
    private ImageSource? iconSource;

    public event PropertyChangedEventHandler? PropertyChanged;

    public long Id { get; set; }
    public string AppName { get; set; } = string.Empty;
    public string AppPath { get; set; } = string.Empty;
    public string AppType { get; set; } = string.Empty;
    public string AddedDate { get; set; } = string.Empty;

    /// <summary>
    /// 图标缓存文件的路径。
    /// </summary>
    public string? IconPath { get; set; }

    public ImageSource? IconSource
    {
        get => iconSource;
        // Set only by LoadIconAsync; each set raises the change event, even when the value has not
        // changed.
        private set
        {
            iconSource = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IconSource)));
        }
    }

    /// <summary>
    /// 从 IconPath 加载图标（文件存在时）。The bytes are read into memory, so the cache file stays free to delete.
    /// </summary>
    public async Task LoadIconAsync()
    {
        // A blank or missing path leaves IconSource as it was, which is null for a freshly read
        // item.
        if (string.IsNullOrWhiteSpace(IconPath) || !File.Exists(IconPath))
        {
            return;
        }

        var bitmap = new BitmapImage();
        await bitmap.SetSourceAsync(new MemoryStream(await File.ReadAllBytesAsync(IconPath)).AsRandomAccessStream());
        IconSource = bitmap;
    }

    /// <summary>
    /// 插入数据库（排在最前面）并设置 Id。
    /// </summary>
    public void Save()
    {
        Id = DatabaseService.InsertAppLauncherItem(this);
    }

    /// <summary>
    /// 启动程序；路径不存在或无法启动时返回 false。
    /// </summary>
    public bool LaunchApp()
    {
        if (!File.Exists(AppPath))
        {
            return false;
        }

        try
        {
            // Shell execute lets the system choose how to open the path, and the working directory
            // is the program's own folder, e.g. /opt/a for /opt/a/app.exe.
            Process.Start(new ProcessStartInfo(AppPath)
            {
                UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(AppPath)
            });
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// 删除数据库记录和缓存的图标文件。
    /// </summary>
    public Task DeleteAsync()
    {
        return Task.Run(() =>
        {
            DatabaseService.DeleteAppLauncherItem(Id);
            if (!string.IsNullOrWhiteSpace(IconPath))
            {
                // The row is removed first; File.Delete does not throw when the icon file is
                // already gone.
                File.Delete(IconPath);
            }
        });
    }
}
