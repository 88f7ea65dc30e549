/*
 * Opens a window showing one image file from a path, titled with its file name and the note and
 * attachment numbers, e.g. "a.png (#3/7)".
 */
using System;
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;

namespace MelnoRa.Views;

/// <summary>
/// 图片查看窗口：显示便签附件的原图。
/// </summary>
public sealed partial class ImageViewerWindow : Window
{
    public ImageViewerWindow(string imagePath, int noteId, int attachmentId)
    {
        InitializeComponent();
        Title = $"{Path.GetFileName(imagePath)} (#{noteId}/{attachmentId})";
        ViewerImage.Source = new BitmapImage(new Uri(imagePath));
    }
}
