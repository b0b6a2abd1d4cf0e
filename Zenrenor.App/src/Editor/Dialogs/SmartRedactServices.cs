using System;

namespace Zenrenor.App.Editor.Dialogs;

/// <summary>
/// Where the image-rewrite services in the editor namespace come from. Both are null until a library is
/// bound.
/// </summary>
public static class SmartRedactServices
{
    /// <summary>What the redaction dialog asks about the image it was opened on.</summary>
    public static ISmartRedactText? Text { get; set; }

    /// <summary>What a finished redaction must do to the library's own copy of the data.</summary>
    public static ISmartRedactAftercare? Aftercare { get; set; }

    /// <summary>Binds both services to one library.</summary>
    public static void Bind(LibraryRedaction library)
    {
        ArgumentNullException.ThrowIfNull(library);
        // One instance fills both slots, so the text reads and the aftercare always refer to the
        // same library index.
        Text = library;
        Aftercare = library;
    }
}
