/*
 * Tests for quick access folder entries: how they are listed, opened, deleted and reordered in the
 * per-test data folder. AddFolder saves an item of type Folder. AllQuickAccess.LoadItemsAsync
 * reads the items back together with any icon path stored for them. OpenFileAsync is checked by
 * putting an xdg-open script first on PATH and reading the file that the script writes. Changes to
 * PATH stay within one test because test parallelization is turned off for the assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MelnoRa.Models;
using MelnoRa.Services;
using Xunit;

namespace MelnoRa.Tests;

public class QuickAccessTests : DataFolderTest
{
    /// <summary>
    /// The path only has to exist in the open test; the other tests use paths that are never
    /// touched on disk.
    /// </summary>
    private static QuickAccessItem AddFolder(string path)
    {
        var item = new QuickAccessItem
        {
            FilePath = path,
            FileName = Path.GetFileName(path),
            FileType = "Folder",
            AddedDate = "2026-12-14"
        };
        item.Save();
        return item;
    }

    [Fact]
    public async Task AddedFolders_AreListedNewestFirstAfterARestart()
    {
        var older = AddFolder("/data/older");
        var newer = AddFolder("/data/newer");
        // The icon path is saved by its own update after the item exists, and loading has to pick
        // it up.
        DatabaseService.UpdateQuickAccessIconPath(newer.Id, "/cache/folder_2.png");

        var model = new AllQuickAccess();
        await model.LoadItemsAsync();

        Assert.Equal(new[] { newer.Id, older.Id }, model.Items.Select(i => i.Id));
        Assert.Equal("newer", model.Items[0].FileName);
        Assert.Equal("/cache/folder_2.png", model.Items[0].IconPath);
    }

    [Fact]
    public async Task OpenFileAsync_HandsTheFolderToTheFileManagerAndFailsWhenItIsGone()
    {
        // A stand-in xdg-open (what .NET calls to open a folder on Linux) records what it was given.
        var bin = Directory.CreateDirectory(Path.Combine(Folder, "bin")).FullName;
        var opened = Path.Combine(Folder, "opened");
        var xdgOpen = Path.Combine(bin, "xdg-open");
        // The script writes its first argument into the opened file, so the test can see which
        // path was handed over.
        File.WriteAllText(xdgOpen, $"#!/bin/sh\necho \"$1\" > '{opened}'\n");
        // The execute bit is needed for the script to be found and run through PATH.
        File.SetUnixFileMode(xdgOpen, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", $"{bin}:{path}");
        try
        {
            var target = Directory.CreateDirectory(Path.Combine(Folder, "Projects")).FullName;
            Assert.True(await AddFolder(target).OpenFileAsync());
            // The launched process finishes on its own time, so the test polls up to 50 times at
            // 100 ms, about 5 seconds in all.
            for (var i = 0; i < 50 && !File.Exists(opened); i++)
            {
                await Task.Delay(100);
            }
            Assert.Equal(target, File.ReadAllText(opened).Trim());

            // This folder was never created, so OpenFileAsync reports false.
            Assert.False(await AddFolder(Path.Combine(Folder, "gone")).OpenFileAsync());
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public async Task DeleteAsync_RemovesTheRowAndTheCachedIcon()
    {
        var item = AddFolder("/data/a");
        // IconPath is set only in memory and never saved, so DeleteAsync must delete the file
        // named by the item's own IconPath.
        item.IconPath = Path.Combine(Folder, "folder_icon.png");
        File.WriteAllBytes(item.IconPath, new byte[] { 1 });

        await item.DeleteAsync();

        Assert.False(File.Exists(item.IconPath));
        Assert.Empty(DatabaseService.GetAllQuickAccessItems());
    }

    [Fact]
    public void UpdateQuickAccessSortOrder_KeepsTheDraggedOrder()
    {
        var a = AddFolder("/data/a");
        var b = AddFolder("/data/b");

        DatabaseService.UpdateQuickAccessSortOrder(new[] { (id: a.Id, sortOrder: 0), (id: b.Id, sortOrder: 1) }.ToList());

        Assert.Equal(new[] { a.Id, b.Id }, DatabaseService.GetAllQuickAccessItems().Select(i => i.Id));
    }
}
