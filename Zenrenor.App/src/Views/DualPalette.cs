namespace Zenrenor.App.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;
using Zenrenor.App.Design;

// Dual light and dark themes.
//
// Resolves the page, panel, field and text brushes once, from the application's actual
// theme variant at the time it is built.
internal sealed class DualPalette
{
  public required ThemeVariant Variant { get; init; }

  public required IBrush Page { get; init; }

  public required IBrush Panel { get; init; }

  public required IBrush Field { get; init; }

  public required IBrush Heading { get; init; }

  public required IBrush Body { get; init; }

  public required IBrush Muted { get; init; }

  public required IBrush Faint { get; init; }

  public required IBrush Good { get; init; }

  public required IBrush Bad { get; init; }

  public required IBrush Warn { get; init; }

  // Falls back to the dark variant when there is no running application.
  public static DualPalette Resolve()
  {
    var variant = Application.Current?.ActualThemeVariant ?? ThemeVariant.Dark;

    Tokens.Use(variant);

    return new DualPalette
    {
      Variant = variant,
      Page = Tokens.PageBrush,
      Panel = Tokens.SurfaceRaisedBrush,
      Field = Tokens.FieldBrush,
      Heading = Tokens.TextBrush,
      Body = Tokens.TextBrush,
      Muted = Tokens.TextMutedBrush,
      Faint = Tokens.TextFaintBrush,
      Good = Tokens.GoodBrush,
      Bad = Tokens.DangerBrush,
      Warn = Tokens.WarnBrush
    };
  }
}
