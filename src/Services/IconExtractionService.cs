/*
 * Produces cached PNG icons for programs and folders. Both public extractors pass a deferred item
 * lookup and a prefixed file name to ExtractAndCacheAsync, which catches every failure and returns
 * null. SaveThumbnailAsync writes a 64-pixel thumbnail to the cache folder and returns its path.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;

namespace MelnoRa.Services;

/// <summary>
/// 从 Windows shell 提取程序和文件夹的图标，保存为 PNG 到图标缓存文件夹。
/// On other systems there is no shell to ask, so extraction returns null and the card keeps its glyph.
/// </summary>
public static class IconExtractionService
{
    private static string CacheFolder => Path.Combine(DatabaseService.DataFolder, "IconCache");

    /// <summary>
    /// 程序图标，缓存为 app_{id}.png；失败时返回 null。
    /// </summary>
    public static Task<string?> ExtractAndCacheIconAsync(string appPath, long id)
    {
        return ExtractAndCacheAsync(async () => await StorageFile.GetFileFromPathAsync(appPath), $"app_{id}.png");
    }

    /// <summary>
    /// 文件夹图标，缓存为 folder_{id}.png；失败时返回 null。
    /// </summary>
    public static Task<string?> ExtractAndCacheFolderIconAsync(string folderPath, long id)
    {
        return ExtractAndCacheAsync(async () => await StorageFolder.GetFolderFromPathAsync(folderPath), $"folder_{id}.png");
    }

    /// <summary>
    /// 旧的缓存命名只用数字 id（如 12.png）；启动器和快速访问的 id 会重复，所以现在加前缀。
    /// </summary>
    public static bool IsLegacyNumericCachePath(string path)
    {
        // Only the name counts, without folder or extension: "12.png" gives "12", which is true,
        // while "app_12" and "-12" contain non-digits, and an empty name is false.
        var name = Path.GetFileNameWithoutExtension(path);
        return name.Length > 0 && name.All(char.IsAsciiDigit);
    }

    private static async Task<string?> ExtractAndCacheAsync(Func<Task<IStorageItemProperties>> getItem, string fileName)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        try
        {
            // The lookup is a delegate so that it runs inside the try, after the platform check;
            // any exception from the lookup, decoding or writing yields null.
            return await SaveThumbnailAsync(await getItem(), fileName);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static async Task<string> SaveThumbnailAsync(IStorageItemProperties item, string fileName)
    {
        // A thumbnail of requested size 64 is decoded to premultiplied BGRA8 pixels before being
        // encoded as PNG.
        using var thumbnail = await item.GetThumbnailAsync(ThumbnailMode.SingleItem, 64);
        var decoder = await BitmapDecoder.CreateAsync(thumbnail);
        using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);

        Directory.CreateDirectory(CacheFolder);
        var iconPath = Path.Combine(CacheFolder, fileName);
        // File.Create overwrites an earlier icon of the same name, and the using block closes the
        // file before the path is returned.
        using (var fileStream = File.Create(iconPath))
        {
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, fileStream.AsRandomAccessStream());
            encoder.SetSoftwareBitmap(bitmap);
            await encoder.FlushAsync();
        }
        return iconPath;
    }
}
