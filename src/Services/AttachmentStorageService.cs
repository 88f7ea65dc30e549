/*
 * Stores note attachment files in an Attachments folder under the data folder. Callers keep only
 * the returned file name and turn it back into a full path with ResolveStoredPath.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace MelnoRa.Services;

/// <summary>
/// 便签附件文件的存储（数据目录下的 Attachments 文件夹）。
/// </summary>
public static class AttachmentStorageService
{
    private static string AttachmentsFolder => Path.Combine(DatabaseService.DataFolder, "Attachments");

    /// <summary>
    /// 把流复制为附件文件夹中的新文件，返回其唯一文件名。
    /// </summary>
    public static async Task<string> SaveStreamAsync(IRandomAccessStream stream, string extension)
    {
        Directory.CreateDirectory(AttachmentsFolder);
        // A GUID in "N" form is 32 hex digits with no dashes, so names do not collide; the
        // extension is appended exactly as given, e.g. ".png".
        var storedFileName = $"{Guid.NewGuid():N}{extension}";
        using var input = stream.AsStreamForRead();
        using var output = File.Create(ResolveStoredPath(storedFileName));
        await input.CopyToAsync(output);
        return storedFileName;
    }

    /// <summary>
    /// 存储文件名对应的完整路径。
    /// </summary>
    public static string ResolveStoredPath(string storedPath)
    {
        return string.IsNullOrEmpty(storedPath) ? string.Empty : Path.Combine(AttachmentsFolder, storedPath);
    }
}
