using PdfSharp.Fonts;

namespace Zenrenor.Core.Documents.Guide;

/// <summary>
/// Supplies the Open Sans regular and bold faces to PdfSharp from fonts embedded as
/// manifest resources, so PDF output carries no operating-system font dependency.
/// </summary>
public sealed class GuideFontResolver : IFontResolver
{
    public const string FamilyName = "Open Sans";  // The only family this resolver serves.

    private const string RegularFace = "OpenSans#Regular";  // PdfSharp face identifiers.
    private const string BoldFace = "OpenSans#Bold";
    /// <summary>
    /// 0 means the resolver is not installed yet; 1 means it is installed.
    /// </summary>
    private static int _registered;

    /// <summary>
    /// Lazy loads each face at most once, on first use, and shares the bytes across all callers.
    /// </summary>
    private static readonly Lazy<byte[]> RegularBytes = new(() => LoadEmbedded("OpenSans-Regular.ttf"));
    private static readonly Lazy<byte[]> BoldBytes = new(() => LoadEmbedded("OpenSans-Bold.ttf"));

    /// <summary>
    /// Installs this resolver as PdfSharp's process-wide font resolver, once.
    /// </summary>
    public static void EnsureRegistered()
    {
        // Exchange lets only the first caller install the resolver, even when threads race. Later
        // calls leave GlobalFontSettings untouched.
        if (Interlocked.Exchange(ref _registered, 1) == 0)
            GlobalFontSettings.FontResolver = new GuideFontResolver();
    }

    /// <summary>
    /// Returns the regular or bold face for the Open Sans family, with italic simulated
    /// when asked for; null for any other family.
    /// </summary>
    public FontResolverInfo? ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        // The family name is matched ignoring case. Any other family returns null and is left to
        // PdfSharp.
        if (!string.Equals(familyName, FamilyName, StringComparison.OrdinalIgnoreCase))
            return null;

        // Italic is simulated rather than loaded, since only regular and bold files are embedded.
        // Passing false means bold is never simulated, because a real bold face exists.
        return new FontResolverInfo(isBold ? BoldFace : RegularFace, false, isItalic);
    }

    /// <summary>
    /// Hands PdfSharp the embedded bytes for one of this resolver's two face identifiers;
    /// null for any unknown identifier.
    /// </summary>
    public byte[]? GetFont(string faceName) => faceName switch
    {
        RegularFace => RegularBytes.Value,
        BoldFace => BoldBytes.Value,
        _ => null,
    };

    // MSBuild derives the manifest resource name from the project root namespace + folder
    // + file name, so the path is deterministic; a missing resource is a packaging
    // mistake, not a data case, and fails loudly.
    private static byte[] LoadEmbedded(string fileName)
    {
        // This name must follow the folder and file layout of the embedded fonts. Renaming either
        // one breaks the lookup.
        string resourceName = $"Zenrenor.Core.Fonts.{fileName}";
        using Stream stream = typeof(GuideFontResolver).Assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Embedded font '{resourceName}' is missing from Zenrenor.Core.");
        using MemoryStream memory = new();
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}
