// Stand-in for the OS clipboard (the app's IClipboardService and the router's IImageClipboard): hands on to xclip.
using System.Diagnostics;
using SkiaSharp;
using Zenrenor.Capture;
using Zenrenor.Core.Captures;

namespace Zenrenor.StandInHost;

internal sealed class XclipClipboard : IClipboardService, IImageClipboard
{
    public void SetText(string text) => Put("UTF8_STRING", System.Text.Encoding.UTF8.GetBytes(text));

    public ClipboardResult SetImage(SKBitmap bitmap, string? filePath = null)
    {
        using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        string? failure = Put("image/png", data.ToArray());
        return failure is null ? ClipboardResult.Ok("image/png") : ClipboardResult.Fail(failure);
    }

    ClipboardOutcome IImageClipboard.SetImage(SKBitmap bitmap, string? filePath)
    {
        var result = SetImage(bitmap, filePath);
        return result.Success ? ClipboardOutcome.Ok([.. result.Formats]) : ClipboardOutcome.Fail(result.Message ?? "The clipboard refused the image.");
    }

    public SKBitmap? GetImage()
    {
        try
        {
            using var xclip = Process.Start(new ProcessStartInfo("xclip", "-selection clipboard -t image/png -o")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            })!;
            using var png = new MemoryStream();
            xclip.StandardOutput.BaseStream.CopyTo(png);
            xclip.WaitForExit();
            return xclip.ExitCode == 0 && png.Length > 0 ? SKBitmap.Decode(png.ToArray()) : null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    // xclip keeps serving the selection from a child process after it has read the data, so its
    // output is not redirected (a redirected pipe would stay open as long as that child lives).
    static string? Put(string target, byte[] data)
    {
        try
        {
            using var xclip = Process.Start(new ProcessStartInfo("xclip", $"-selection clipboard -t {target} -i")
            {
                RedirectStandardInput = true
            })!;
            xclip.StandardInput.BaseStream.Write(data);
            xclip.StandardInput.Close();
            xclip.WaitForExit(5000);
            return xclip.HasExited && xclip.ExitCode == 0 ? null : "xclip could not take the clipboard.";
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return "xclip is not installed.";
        }
    }
}
