using System.Runtime.CompilerServices;
using SkiaSharp;

namespace CollageToPDF.Core.Tests;

internal static class TestFiles
{
    /// <summary>
    /// Points the user folders at a temporary folder before any test runs, so the code's default
    /// paths (Settings' settings.json) write only there.
    /// </summary>
    [ModuleInitializer]
    internal static void RedirectUserFolders()
    {
        var root = NewFolder();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
    }

    public static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "CollageToPDF.Tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static SKBitmap Solid(int width, int height, SKColor color)
    {
        var bitmap = new SKBitmap(width, height);
        bitmap.Erase(color);
        return bitmap;
    }

    public static string SavePng(string folder, string name, SKBitmap bitmap)
    {
        var path = Path.Combine(folder, name);
        using var data = SKImage.FromBitmap(bitmap).Encode(SKEncodedImageFormat.Png, 100);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }
}
