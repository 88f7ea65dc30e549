using System;
using MelnoRa.Services;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace MelnoRa.Models;

/// <summary>
/// 便签附件（粘贴的图片）。
/// </summary>
public class NoteAttachment
{
    private ImageSource? imageSource;

    public long Id { get; set; }

    /// <summary>
    /// AttachmentStorageService 返回的存储文件名。
    /// </summary>
    public string StoredPath { get; set; } = string.Empty;

    /// <summary>
    /// Made on first read, which the bindings do on the UI thread.
    /// </summary>
    public ImageSource ImageSource =>
        imageSource ??= new BitmapImage(new Uri(AttachmentStorageService.ResolveStoredPath(StoredPath)));
}
