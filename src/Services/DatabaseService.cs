/*
 * Reads and writes the app's SQLite database through three private helpers, Execute, ExecuteScalar
 * and Query, plus a transactional sort-order update. Every call opens its own connection and
 * disposes it before returning, so no connection is shared between calls. Notes, attachments,
 * launcher programs and quick access entries each have their own table. The three list tables
 * share one ordering scheme: a new row takes the lowest sort_order minus one, and reads order by
 * sort_order, then by id descending. Initialize must run before any other call, since it creates
 * the folder and the tables.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MelnoRa.Models;
using Microsoft.Data.Sqlite;

namespace MelnoRa.Services;

/// <summary>
/// SQLite 数据库：便签、便签附件、应用启动器和快速访问。所有值都以参数传入。
/// </summary>
public static class DatabaseService
{
    /// <summary>
    /// 数据目录（数据库、附件和图标缓存都在这里）。Tests point it at a temporary folder.
    /// </summary>
    public static string DataFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelnoRa");

    private static string DatabasePath => Path.Combine(DataFolder, "MelnoRa.db");

    /// <summary>
    /// 打开数据库，缺少的表会被创建。
    /// </summary>
    public static void Initialize()
    {
        Directory.CreateDirectory(DataFolder);
        // IF NOT EXISTS leaves existing tables untouched, so this runs again at every start;
        // columns are never added to a table that already exists.
        Execute(@"
            CREATE TABLE IF NOT EXISTS notes (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                text TEXT NOT NULL,
                date TEXT NOT NULL,
                sort_order INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS note_attachments (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                note_id INTEGER NOT NULL,
                stored_path TEXT NOT NULL,
                original_name TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS app_launcher (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                app_name TEXT NOT NULL,
                app_path TEXT NOT NULL,
                app_type TEXT NOT NULL,
                added_date TEXT NOT NULL,
                icon_path TEXT,
                sort_order INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS quick_access (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                file_name TEXT NOT NULL,
                file_path TEXT NOT NULL,
                file_type TEXT NOT NULL,
                added_date TEXT NOT NULL,
                icon_path TEXT,
                sort_order INTEGER NOT NULL DEFAULT 0);");
    }

    // ---- 便签 ----

    public static List<Note> GetAllNotes()
    {
        // Ascending sort_order puts the newest inserts first, and id DESC breaks ties; for
        // example, rows that keep the default 0 list the newest id first.
        return Query("SELECT id, text, date FROM notes ORDER BY sort_order, id DESC",
            r => new Note { Id = r.GetInt64(0), Text = r.GetString(1), Date = r.GetString(2) });
    }

    /// <summary>
    /// 新便签排在最前面。
    /// </summary>
    public static long InsertNote(string text, string date)
    {
        // The subquery takes the new sort_order from the current minimum. An empty table gives 0 -
        // 1 = -1, the next insert gets -2, and so on. last_insert_rowid, in the same command and
        // connection, returns the new id.
        return (long)ExecuteScalar(
            "INSERT INTO notes (text, date, sort_order) VALUES ($text, $date, (SELECT IFNULL(MIN(sort_order), 0) - 1 FROM notes)); SELECT last_insert_rowid()",
            ("$text", text), ("$date", date))!;
    }

    public static void UpdateNote(long id, string text, string date)
    {
        Execute("UPDATE notes SET text = $text, date = $date WHERE id = $id",
            ("$text", text), ("$date", date), ("$id", id));
    }

    /// <summary>
    /// 删除便签及其附件记录（附件文件由调用方删除）。
    /// </summary>
    public static void DeleteNote(long id)
    {
        // Both deletes run in one command, attachment rows first; only rows are removed here.
        Execute("DELETE FROM note_attachments WHERE note_id = $id; DELETE FROM notes WHERE id = $id", ("$id", id));
    }

    public static void UpdateNotesSortOrder(IEnumerable<(long id, int sortOrder)> updates)
    {
        UpdateSortOrder("notes", updates);
    }

    public static List<NoteAttachment> GetNoteAttachments(long noteId)
    {
        // ORDER BY id keeps attachments in insertion order, so the first one is the earliest
        // added.
        return Query("SELECT id, stored_path FROM note_attachments WHERE note_id = $noteId ORDER BY id",
            r => new NoteAttachment { Id = r.GetInt64(0), StoredPath = r.GetString(1) },
            ("$noteId", noteId));
    }

    public static long InsertNoteAttachment(long noteId, string storedPath, string originalName)
    {
        return (long)ExecuteScalar(
            "INSERT INTO note_attachments (note_id, stored_path, original_name) VALUES ($noteId, $storedPath, $originalName); SELECT last_insert_rowid()",
            ("$noteId", noteId), ("$storedPath", storedPath), ("$originalName", originalName))!;
    }

    public static void DeleteNoteAttachment(long id)
    {
        Execute("DELETE FROM note_attachments WHERE id = $id", ("$id", id));
    }

    // ---- 应用启动器 ----

    public static List<AppLauncherItem> GetAllAppLauncherItems()
    {
        // icon_path may be NULL, which is read as a null IconPath.
        return Query("SELECT id, app_name, app_path, app_type, added_date, icon_path FROM app_launcher ORDER BY sort_order, id DESC",
            r => new AppLauncherItem
            {
                Id = r.GetInt64(0),
                AppName = r.GetString(1),
                AppPath = r.GetString(2),
                AppType = r.GetString(3),
                AddedDate = r.GetString(4),
                IconPath = r.IsDBNull(5) ? null : r.GetString(5)
            });
    }

    public static long InsertAppLauncherItem(AppLauncherItem item)
    {
        // Uses the same minimum-minus-one ordering as InsertNote; a null IconPath is stored as SQL
        // NULL through CreateCommand.
        return (long)ExecuteScalar(
            "INSERT INTO app_launcher (app_name, app_path, app_type, added_date, icon_path, sort_order) VALUES ($name, $path, $type, $date, $icon, (SELECT IFNULL(MIN(sort_order), 0) - 1 FROM app_launcher)); SELECT last_insert_rowid()",
            ("$name", item.AppName), ("$path", item.AppPath), ("$type", item.AppType),
            ("$date", item.AddedDate), ("$icon", item.IconPath))!;
    }

    public static void DeleteAppLauncherItem(long id)
    {
        Execute("DELETE FROM app_launcher WHERE id = $id", ("$id", id));
    }

    public static void UpdateAppLauncherIconPath(long id, string iconPath)
    {
        Execute("UPDATE app_launcher SET icon_path = $icon WHERE id = $id", ("$icon", iconPath), ("$id", id));
    }

    public static void UpdateAppLauncherSortOrder(IEnumerable<(long id, int sortOrder)> updates)
    {
        UpdateSortOrder("app_launcher", updates);
    }

    // ---- 快速访问 ----

    public static List<QuickAccessItem> GetAllQuickAccessItems()
    {
        return Query("SELECT id, file_name, file_path, file_type, added_date, icon_path FROM quick_access ORDER BY sort_order, id DESC",
            r => new QuickAccessItem
            {
                Id = r.GetInt64(0),
                FileName = r.GetString(1),
                FilePath = r.GetString(2),
                FileType = r.GetString(3),
                AddedDate = r.GetString(4),
                IconPath = r.IsDBNull(5) ? null : r.GetString(5)
            });
    }

    public static long InsertQuickAccessItem(QuickAccessItem item)
    {
        return (long)ExecuteScalar(
            "INSERT INTO quick_access (file_name, file_path, file_type, added_date, icon_path, sort_order) VALUES ($name, $path, $type, $date, $icon, (SELECT IFNULL(MIN(sort_order), 0) - 1 FROM quick_access)); SELECT last_insert_rowid()",
            ("$name", item.FileName), ("$path", item.FilePath), ("$type", item.FileType),
            ("$date", item.AddedDate), ("$icon", item.IconPath))!;
    }

    public static void DeleteQuickAccessItem(long id)
    {
        Execute("DELETE FROM quick_access WHERE id = $id", ("$id", id));
    }

    public static void UpdateQuickAccessIconPath(long id, string iconPath)
    {
        Execute("UPDATE quick_access SET icon_path = $icon WHERE id = $id", ("$icon", iconPath), ("$id", id));
    }

    public static void UpdateQuickAccessSortOrder(IEnumerable<(long id, int sortOrder)> updates)
    {
        UpdateSortOrder("quick_access", updates);
    }

    // ---- 通用 ----

    private static SqliteConnection Open()
    {
        // Each call builds a fresh connection to DatabasePath, which follows DataFolder if it
        // changes; the caller disposes it.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DatabasePath }.ToString());
        connection.Open();
        return connection;
    }

    private static SqliteCommand CreateCommand(SqliteConnection connection, string sql, (string name, object? value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            // A null value is replaced with DBNull.Value so it is written as SQL NULL, as for an
            // item with no icon yet.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
        return command;
    }

    private static void Execute(string sql, params (string name, object? value)[] parameters)
    {
        using var connection = Open();
        using var command = CreateCommand(connection, sql, parameters);
        command.ExecuteNonQuery();
    }

    private static object? ExecuteScalar(string sql, params (string name, object? value)[] parameters)
    {
        using var connection = Open();
        using var command = CreateCommand(connection, sql, parameters);
        // Returns the first value the command yields. For the insert commands that is the id from
        // SELECT last_insert_rowid(), since the INSERT itself returns no rows.
        return command.ExecuteScalar();
    }

    private static List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string name, object? value)[] parameters)
    {
        using var connection = Open();
        using var command = CreateCommand(connection, sql, parameters);
        // All rows are read into a list while the connection is open, so the results outlive it.
        using var reader = command.ExecuteReader();
        var results = new List<T>();
        while (reader.Read())
        {
            results.Add(read(reader));
        }
        return results;
    }

    /// <summary>
    /// Each pair sets one row's sort_order; for example, (a, 0) and (b, 1) list a before b. An id
    /// with no row changes nothing.
    /// </summary>
    private static void UpdateSortOrder(string table, IEnumerable<(long id, int sortOrder)> updates)
    {
        using var connection = Open();
        // One transaction covers all the updates: if any update throws, disposal without Commit
        // rolls back the ones already run.
        using var transaction = connection.BeginTransaction();
        foreach (var (id, sortOrder) in updates)
        {
            // The table name goes into the SQL text because it cannot be a parameter; the three
            // callers pass fixed names.
            using var command = CreateCommand(connection, $"UPDATE {table} SET sort_order = $sortOrder WHERE id = $id",
                new (string, object?)[] { ("$sortOrder", sortOrder), ("$id", id) });
            // Microsoft.Data.Sqlite requires a command run on a connection with an open
            // transaction to have that transaction set.
            command.Transaction = transaction;
            command.ExecuteNonQuery();
        }
        transaction.Commit();
    }
}
