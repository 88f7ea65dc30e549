using System;
using Uno.UI.Hosting;

namespace MelnoRa;

/// <summary>
/// Uno Platform entry point for the Linux head (X11, software rendering). The WinUI head gets its Main generated.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        UnoPlatformHostBuilder.Create()
            .App(() => new App())
            .UseX11(x11 => x11.ForceRenderingBackend(X11RenderingBackend.Software))
            .Build()
            .Run();
    }
}
