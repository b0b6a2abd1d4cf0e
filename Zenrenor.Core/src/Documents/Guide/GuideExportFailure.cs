namespace Zenrenor.Core.Documents.Guide;

/// <summary>Why a guide document was not written.</summary>
public enum GuideExportFailure
{
    Empty,
    MissingImage,
    UnsupportedFormat,
    EncodeFailed,
    WriteFailed,
}
