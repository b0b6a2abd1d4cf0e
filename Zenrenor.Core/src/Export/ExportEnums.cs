namespace Zenrenor.Core.Export;

/// <summary>A file format an export can write. Png is the default.</summary>
public enum ImageFormat
{
    Png,
    Jpeg,
    Webp,
    Bmp,
    Tiff,
    Gif,
    Heif,
    Pdf,
    Ico,
    Svg,
    Unknown,
}

/// <summary>Why an export wrote no complete file.</summary>
public enum ExportFailure
{
    None,
    EncodeFailed,
    FormatUnavailable,
    InvalidOptions,
    WriteFailed,
}
