using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Platform.Storage;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;
using Zenrenor.Capture;
using Zenrenor.Core;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(Zenrenor.App.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zenrenor.App.Tests;

/// <summary>The Fluent theme on Avalonia's headless platform, drawn by Skia like the real program.</summary>
public sealed class TestApp : Application
{
    public override void Initialize() => Styles.Add(new FluentTheme());

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    // Every data root the app writes to (styles, drafts, snooze, previews) goes to a folder of its own.
    [ModuleInitializer]
    internal static void KeepDataAside() =>
        Environment.SetEnvironmentVariable(AppPaths.DataRootVariable, Folder());

    public static string Folder()
    {
        var path = Path.Combine(Path.GetTempPath(), "zenrenor-app-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>A grey picture with a dark band, written as a PNG.</summary>
    public static string Png(string folder, string name, int width = 200, int height = 100)
    {
        using var bitmap = Picture(width, height);
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        var path = Path.Combine(folder, name);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    public static SKBitmap Picture(int width, int height)
    {
        var bitmap = new SKBitmap(width, height);
        using var canvas = new SKCanvas(bitmap);
        canvas.Clear(new SKColor(220, 220, 220));
        using var band = new SKPaint { Color = new SKColor(40, 40, 40) };
        canvas.DrawRect(0, height / 2f, width, 4, band);
        return bitmap;
    }

    /// <summary>Lets posted work and background loads finish, or fails after five seconds.</summary>
    public static async Task Until(Func<bool> done)
    {
        for (var i = 0; i < 500 && !done(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(10);
        }
        Assert.True(done());
    }

    public static Button ButtonNamed(Control root, string text) =>
        root.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, text)
            || (b.Content as TextBlock)?.Text == text);

    /// <summary>Drags with the left button from one point of a control to another.</summary>
    public static void Drag(Window window, Control control, Point from, Point to, Avalonia.Input.RawInputModifiers keys = default)
    {
        Dispatcher.UIThread.RunJobs();
        var a = control.TranslatePoint(from, window)!.Value;
        var b = control.TranslatePoint(to, window)!.Value;
        window.MouseMove(a, keys);
        window.MouseDown(a, Avalonia.Input.MouseButton.Left, keys);
        window.MouseMove(new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2), keys);
        window.MouseMove(b, keys);
        window.MouseUp(b, Avalonia.Input.MouseButton.Left, keys);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Presses a key with the US layout, the way the keyboard would send it.</summary>
    public static void Press(Window window, Avalonia.Input.PhysicalKey key, Avalonia.Input.RawInputModifiers keys = default)
    {
        window.KeyPressQwerty(key, keys);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>Stands in for the OS save dialog: answers with <see cref="SavePath"/>, or cancels when it is null.
    /// Avalonia lets only itself implement its storage interfaces, so they are answered through a proxy.</summary>
    public static class Picker
    {
        public static string? SavePath { get; set; }

        /// <summary>The headless platform has no dialogs, so the window is handed this one.</summary>
        public static void Attach(TopLevel window) => typeof(TopLevel)
            .GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(window, Answer<IStorageProvider>(null));

        private static T Answer<T>(string? path) where T : class
        {
            var proxy = DispatchProxy.Create<T, Answers>();
            ((Answers)(object)proxy).File = path;
            return proxy;
        }

        public class Answers : DispatchProxy
        {
            public string? File { get; set; }

            protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
            {
                "SaveFilePickerAsync" => Task.FromResult(SavePath is { } path ? Answer<IStorageFile>(path) : null),
                "get_CanSave" => true,
                "get_Path" => new Uri(File!),
                "get_Name" => System.IO.Path.GetFileName(File),
                "Dispose" => null,
                _ => method.ReturnType.IsGenericType && method.ReturnType.GetGenericTypeDefinition() == typeof(Task<>)
                    ? typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(method.ReturnType.GetGenericArguments()[0]).Invoke(null, [null])
                    : method.ReturnType.IsValueType ? Activator.CreateInstance(method.ReturnType) : null,
            };
        }
    }
}

/// <summary>Stands in for the platform clipboard: keeps the last image it was given.</summary>
public sealed class ClipboardStandIn : IClipboardService
{
    public SKBitmap? Image { get; private set; }
    public string? Text { get; private set; }
    public bool Refuse { get; set; }

    public void SetText(string text) => Text = text;

    public ClipboardResult SetImage(SKBitmap bitmap, string? filePath = null)
    {
        if (Refuse) return ClipboardResult.Fail("Another program holds the clipboard.");
        Image = bitmap.Copy();
        return ClipboardResult.Ok("PNG");
    }

    public SKBitmap? GetImage() => Image;
}
