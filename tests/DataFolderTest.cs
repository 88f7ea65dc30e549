using System;
using System.IO;
using MelnoRa.Services;
using Microsoft.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelnoRa.Tests;

/// <summary>
/// Each test gets its own data folder (database, attachments, icon cache) in the temp folder.
/// </summary>
public abstract class DataFolderTest : IDisposable
{
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "MelnoRaTests", Guid.NewGuid().ToString("N"));

    protected DataFolderTest()
    {
        DatabaseService.DataFolder = Folder;
        DatabaseService.Initialize();
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, true);
    }
}
