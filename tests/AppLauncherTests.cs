/*
 * Checks launcher items against a real database in the Folder provided by DataFolderTest. The
 * tests cover ordering after a reload, launching, deletion together with the icon file, a saved
 * drag order, and icon cache naming and extraction.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelnoRa.Models;
using MelnoRa.Services;
using Xunit;

namespace MelnoRa.Tests;

public class AppLauncherTests : DataFolderTest
{
    /// <summary>
    /// Saves the row immediately, so each call takes the next lower sort_order.
    /// </summary>
    private static AppLauncherItem AddApp(string path)
    {
        var item = new AppLauncherItem
        {
            AppPath = path,
            AppName = Path.GetFileNameWithoutExtension(path),
            AppType = "Application",
            AddedDate = "2026-12-14"
        };
        item.Save();
        return item;
    }

    [Fact]
    public async Task AddedApps_AreListedNewestFirstAfterARestart()
    {
        // In an empty table, older gets sort_order -1 and newer gets -2, so newer is expected
        // first; only older is given an icon path.
        var older = AddApp("/opt/a/older.exe");
        var newer = AddApp("/opt/b/newer.exe");
        DatabaseService.UpdateAppLauncherIconPath(older.Id, "/cache/app_1.png");

        var model = new AllAppLauncher();
        await model.LoadItemsAsync();

        Assert.Equal(new[] { newer.Id, older.Id }, model.Items.Select(i => i.Id));
        Assert.Equal("newer", model.Items[0].AppName);
        Assert.Equal("/opt/b/newer.exe", model.Items[0].AppPath);
        Assert.Null(model.Items[0].IconPath);
        Assert.Equal("/cache/app_1.png", model.Items[1].IconPath);
    }

    [Fact]
    public async Task LaunchApp_StartsTheProgramAndFailsForAMissingPath()
    {
        var marker = Path.Combine(Folder, "launched");
        var program = Path.Combine(Folder, "tool.exe");
        // The program is a shell script that creates the marker file when run, so the file's
        // existence shows the launch happened; setting Unix file modes needs a Unix system.
        File.WriteAllText(program, $"#!/bin/sh\ntouch '{marker}'\n");
        File.SetUnixFileMode(program, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        Assert.True(AddApp(program).LaunchApp());
        // The process runs independently, so the test polls up to 50 times at 100 ms, about five
        // seconds, for the marker.
        for (var i = 0; i < 50 && !File.Exists(marker); i++)
        {
            await Task.Delay(100);
        }
        Assert.True(File.Exists(marker));

        // This path was never written, so LaunchApp returns false at the File.Exists check before
        // any start is tried.
        Assert.False(AddApp(Path.Combine(Folder, "gone.exe")).LaunchApp());
    }

    [Fact]
    public async Task DeleteAsync_RemovesTheRowAndTheCachedIcon()
    {
        var item = AddApp("/opt/a/app.exe");
        var kept = AddApp("/opt/a/kept.exe");
        item.IconPath = Path.Combine(Folder, "app_icon.png");
        File.WriteAllBytes(item.IconPath, new byte[] { 1 });

        await item.DeleteAsync();

        Assert.False(File.Exists(item.IconPath));
        Assert.Equal(new[] { kept.Id }, DatabaseService.GetAllAppLauncherItems().Select(i => i.Id));
    }

    [Fact]
    public void UpdateAppLauncherSortOrder_KeepsTheDraggedOrder()
    {
        var a = AddApp("/a.exe");
        var b = AddApp("/b.exe");

        // Replacing -1 and -2 with 0 and 1 reverses the default newest-first order.
        DatabaseService.UpdateAppLauncherSortOrder(new[] { (a.Id, 0), (b.Id, 1) }.ToList());

        Assert.Equal(new[] { a.Id, b.Id }, DatabaseService.GetAllAppLauncherItems().Select(i => i.Id));
    }

    [Fact]
    public async Task IconCache_LegacyNumericNamesAreRecognisedAndExtractionOffWindowsGivesNull()
    {
        Assert.True(IconExtractionService.IsLegacyNumericCachePath("/cache/IconCache/12.png"));
        Assert.False(IconExtractionService.IsLegacyNumericCachePath("/cache/IconCache/app_12.png"));
        Assert.False(IconExtractionService.IsLegacyNumericCachePath("/cache/IconCache/folder_12.png"));
        // A leading minus sign is not a digit, so negative-looking names are not treated as legacy
        // names.
        Assert.False(IconExtractionService.IsLegacyNumericCachePath("/cache/IconCache/-12.png"));

        // Off Windows, both extractors return null before touching the shell, whatever the path.
        Assert.Null(await IconExtractionService.ExtractAndCacheIconAsync("/bin/sh", 1));
        Assert.Null(await IconExtractionService.ExtractAndCacheFolderIconAsync(Folder, 1));
    }
}
