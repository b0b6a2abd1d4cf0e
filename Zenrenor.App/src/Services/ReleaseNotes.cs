/*
 * Holds every release's user-facing notes in a newest-first list and picks out the ones a user has
 * not yet acknowledged. The version strings are compared as numeric System.Version values rather
 * than as text, so the version the user last saw and each note's version go through the same
 * parse. CurrentVersion gives the running version with any build metadata after '+' removed. The
 * caller is expected to store that string as the version last seen and later pass it back to
 * Since.
 */
namespace Zenrenor.App.Services;

/// <summary>
/// What changed between versions, in the user's words. A developer can check the repository's
/// commit log; a user cannot, and the only time they will see anything new is after an update.
/// </summary>
/// <remarks>
/// Every release is here, newest first, because a user who has skipped two updates should see
/// both.
/// </remarks>
public static class ReleaseNotes
{
    /// <summary>The running version, without the build metadata after the plus sign.</summary>
    public static string CurrentVersion
    {
        // Nothing is cached, so AppVersion.Number() is called again each time the property is
        // read.
        get
        {
            var version = AppVersion.Number();
            // IndexOf returns -1 when there is no '+', which is what the check below tests with
            // plus < 0.
            var plus = version.IndexOf('+');
            // The range end is exclusive, so the '+' itself is dropped as well. For example,
            // "1.0.7+build" has its '+' at index 5, and version[..5] gives "1.0.7". Only what
            // follows a '+' is removed, so a hyphenated suffix such as "-beta" is kept, and
            // ParseVersion below would not accept it.
            return plus < 0 ? version : version[..plus];
        }
    }

    /// <summary>Everything from the notes that have appeared since the version last seen.</summary>
    /// <param name="lastSeen">The version the user last acknowledged; absent or unreadable means first run.</param>
    public static IReadOnlyList<ReleaseNote> Since(string? lastSeen)
    {
        // A null, empty or unparseable lastSeen falls back to 0.0.0. Every note here has a
        // three-part version above that, so a first run is offered the whole list.
        var since = ParseVersion(lastSeen);
        // The comparison is strict, so the note for the version last seen is not shown again. The
        // order is numeric, not alphabetical: 0.4.70 counts as newer than 0.4.9, and 0.4.11 as
        // older than 0.4.70. Because All is newest first, Reverse returns the notes oldest first.
        // For example, with lastSeen "0.4.69" the result runs 0.4.70, 0.4.71, 0.5.0 and so on up
        // to 1.0.7, which is 14 notes. A note whose version does not parse also becomes 0.0.0 and
        // can never be newer than anything, so it is never returned. ToArray takes a copy, so the
        // list the caller gets does not change afterwards.
        return All.Where(n => ParseVersion(n.Version) > since).Reverse().ToArray();
    }

    /// <summary>
    /// System.Version.TryParse accepts two to four dot-separated non-negative integers. A single
    /// number such as "1", or text with any other characters, fails and gives 0.0.0. Components
    /// that are left out count as lower than zero, so "1.0" sorts below "1.0.0", and a version last
    /// seen in two-part form would count that release's three-part note as new.
    /// </summary>
    private static System.Version ParseVersion(string? s)
        => System.Version.TryParse(s, out var version) ? version : new System.Version(0, 0, 0);

    /// <summary>Every release, newest first. Add to the top; do not delete what users have seen.</summary>
    public static readonly IReadOnlyList<ReleaseNote> All =
    [
        new("1.0.7",
            "Screenshots no longer have a thin see-through line along the bottom or right edge, at any zoom or display scaling, in the editor, saved files and the clipboard.",
            "On a Mac, odd-sized selections on Retina screens come out at exactly the size you picked, with every edge pixel solid.",
            "ScreenSnip now opens when you sign in, unless you have turned that off. Change it any time in Settings."),
        new("1.0.6",
            "Colour choices in Settings are kept after restarting. On a Mac, snips come out at the size you selected, without stray borders, on every display.",
            "Numbered steps start at a size that suits the capture, new steps match the one before, and a Flip button turns the pointer the other way.",
            "Crop, shape and arrow handles are easier to grab. Arrows can be made much wider, and snapping lets go so you can place things exactly.",
            "New annotations start at a consistent on-screen size at any zoom. Windows such as BrightMesh Talk and full-screen apps can now be snipped, including across two monitors on a Mac."),
        new("1.0.5",
            "Recording controls follow virtual desktops, fit the monitor work area, and can be restored from the tray. Lost controls pause recording safely.",
            "Recording runs in an isolated worker. Unresponsive capture stops automatically; a configurable 60-minute limit includes pauses and warns before saving.",
            "Interrupted recordings retain finalized one-minute checkpoints. Recover them from the tray without replacing original files.",
            "Manual pauses survive window restoration; selected audio failures are reported. Video trim, annotation and GIF exports support cancellation."),
        new("1.0.4",
            "A new navy colour scheme is now the default, matching the MITERIO Support Agent. Botanical green and Classic are still in Settings, under Colour scheme.",
            "The keyboard focus ring stands out clearly against blue buttons and the navigation panel."),
        new("1.0.3",
            "A new green colour scheme, Botanical, is now the default. Switch back to the classic look any time in Settings, under Colour scheme.",
            "The selected editor tool and the Library's tag labels are easier to read in dark mode.",
            "The capture bar's menus now stay dark to match the bar when Windows is in light mode."),
        new("1.0.2",
            "Clicking blank space after typing a Text label saves it and returns to Select without adding another text box."),
        new("1.0.1",
            "Text corner handles scale the lettering proportionally; side handles stretch or compress it. Double-click to edit at its transformed size.",
            "Paragraph handles resize the wrapping frame without changing the font size. Text and Paragraph have separate default toolbar buttons."),
        new("0.5.2",
            "Crop the full artwork, including shapes beyond the original image. Shapes remain editable, and Undo restores the crop.",
            "Text is now click-and-type; Paragraph draws a wrapping box. New text scales with the image unless you choose a size.",
            "Customise is visible on the toolbar. Drag icons to reorder, or drag a tool from More to pin it at the drop marker.",
            "Enabling the capture widget restores its full controls immediately, including when it was collapsed or offscreen.",
            "Beta Settings includes Allow capturing the editor, off by default, for reporting bugs with screenshots."),
        new("0.5.1",
            "Customise your toolbar from More or View: pin tools, remove them, drag to reorder, or use the move buttons. Your arrangement is saved automatically.",
            "More tools wraps to fit its popup. Copy and Export share aligned labels, and quick styles start expanded.",
            "A clearer capture panel with direct Library and Settings buttons, and a save location that stays readable even for long folder paths.",
            "The library gives search its own space, separates display controls from sorting, and uses calmer capture cards in light and dark themes.",
            "Settings now has persistent side navigation, consistent sections and aligned shortcut fields. Your existing choices and capture shortcuts are preserved."),
        new("0.5.0",
            "A calmer editor: one labelled tool row, grouped shapes and a clear Copy and Export area. More keeps every advanced tool within reach.",
            "Style and Arrange separate appearance from positioning. Quick styles preview the current look, and Save as default remembers it for next time.",
            "Recent captures have larger previews and readable names, with All captures always available. Light and dark themes share the new layout.",
            "The document header shows local draft progress and warns if a draft could not be saved."),
        new("0.4.71",
            "Error boxes, pop-up messages and menus now stay in your screenshot. Before, some of them closed the moment you pressed the shortcut and were missing from the saved picture.",
            "The capture shortcut no longer slows down for the rest of the day after one slow frame.",
            "Recordings keep their sound when the PC is busy, and the first moment of your microphone is no longer lost."),
        new("0.4.70",
            "Behind-the-scenes work on the checks we run before every release. Nothing changes in how ScreenSnip works."),
        new("0.4.69",
            "Closing the editor now gives its memory back. Before, every picture you edited stayed in memory until you quit, about 36 MB each."),
        new("0.4.68",
            "ScreenSnip uses far less memory after you take screenshots, about 100 MB instead of over 350 MB, and it no longer holds on to it for the rest of the day.",
            "The shape buttons show the real shape, a star, a triangle, a callout, in the colour and line style the tool will draw with.",
            "No tooltip pops up over the picture while you draw on it.",
            "On Windows 11 the first capture after the app starts opens faster."),
        new("0.4.67",
            "Pressing the capture key while the app is still starting no longer does nothing. The press is remembered and the capture happens as soon as the app is ready."),
        new("0.4.66",
            "The capture key starts working sooner after the app opens, about twice as fast the first time after an update or a fresh sign-in."),
        new("0.4.65",
            "Each tool's colours now sit right under the tool's name, where you can always see them. Before, they were below the fold and you had to scroll to find them.",
            "Colours you have picked no longer appear twice when they match a standard colour, and a thin line separates your own colours from the standard ones."),
        new("0.4.64",
            "Any colour you've picked off a capture now shows up next to every tool's own colours, not just the colour picker's. Grab it straight from the Pen, an Arrow or any shape without switching tools."),
        new("0.4.63",
            "Only one colour picker shows on screen now, not two on top of each other.",
            "Fixed: picking a colour could lock the whole app up."),
        new("0.4.62",
            "The colour picker now shows the exact colour, its hex and RGB code, and a magnified view of the pixel you're about to click - no more guessing.",
            "Watermarks can carry a picture, not just words: choose a file or paste one straight from the clipboard, drag it into place, and clear or rename saved templates without starting over. One click now watermarks a whole folder.",
            "Tab now selects the next annotation without touching the mouse.",
            "Selection handles and the crop frame switch to solid, readable colours in high-contrast mode.",
            "A real Help entry now sits next to What's new, with the shortcuts you actually use and a direct way to tell us something's wrong.",
            "Fixed: a broken or oversized watermark image could crash the whole app. It no longer can.",
            "Fixed: a watermark whose picture file had moved used to report success while drawing nothing at all."),
        new("0.4.56",
            "The editor now opens with the Arrow already in your hand, so you can point at something the moment a capture appears. Every mark-up tool has its own button as well, instead of hiding inside a menu.",
            "Nine proper speech bubbles - round, wide, cloud, thought, shout, spiked, stitched and a heart - drawn as real shapes. There used to be one rounded box.",
            "ScreenSnip is never replaced while you are using it. If the app is already open you are asked first; if it is starting up it updates itself and gets on with it.",
            "Fixed: copies installed from the .msi installer refused every update without saying a word. They now update like every other copy.",
            "Fixed: the capture button turned black when you hovered over it or pressed it."),
        new("0.4.55",
            "Fixed: stopping a recording threw away whatever sound the mixer had not caught up on, so the last moment of audio could simply be missing.",
            "Fixed: closing a recording review window while it was still opening left it decoding video and holding on to the microphone in the background."),
        new("0.4.54",
            "Recordings with cuts scrub smoothly now. Dragging across a cut used to freeze the picture for about a second, because it re-seeked ten times for the same cut.",
            "Fixed: on a busy computer a recording could lose most of its sound - five sixths of it in the worst measurement. Recording now keeps up whatever else is running.",
            "Taking a screenshot is quicker: the shutter no longer waits for the capture session to be set up before it fires."),
        new("0.4.53",
            "The download page now checks that the copy you are running really is the one it published, and says so plainly when the two do not match."),
        new("0.4.52",
            "Grabbing a handle on something you have already drawn now selects it, instead of starting a new shape with whichever tool you happened to be holding.",
            "Reviewing a recording opens faster - it was starting two video decoders and throwing one of them away.",
            "Fixed: the support bundle you send us had your Windows account name written into every file path inside it. It no longer does.",
            "The download page now tells you when the feed is broken, rather than quietly offering you nothing."),
        new("0.4.51",
            "Every window now follows your light or dark theme. Around forty colours were fixed to the dark palette, so several windows ignored light mode completely.",
            "The setup wizard asks the question that matters first, and the consent screen now says how to say yes instead of leaving you to guess.",
            "The redaction receipt leads with its verdict instead of burying it below the detail.",
            "The eight tool panels used five different words for the same thing. They agree now."),
        new("0.4.50",
            "New installs now save screenshots into your Pictures folder, in \"Screenshots\" - the same place Windows puts them. It is a plain folder name, so it will not change if the app is ever renamed again.",
            "If you already have a library of captures, nothing moves. The app keeps saving exactly where it has been saving, so your screenshots are never split across two folders."),
        new("0.4.49",
            "Updates are now protected by a second, offline backup key. If the key that signs ScreenSnip updates were ever lost or stolen, this copy can still be reached with a trusted update instead of needing to be reinstalled by hand.",
            "Nothing about this changes how the app behaves day to day, and it is only in copies from this version onward."),
        new("0.4.48",
            "The main window now asks two clear questions instead of one muddled row: what to capture, and where it goes.",
            "It shows the folder your captures are saved into, and says plainly that they stay on this computer. Click the folder to open it.",
            "\"Preview in Editor\" is now called \"Show Editor\"."),
        new("0.4.47",
            "Fixed: a screenshot still being written could file a crash report and leave a blank tile in the strip along the bottom. It now just waits for the picture."),
        new("0.4.46",
            "Fixed: picking up the Watermark tool closed the app. It no longer does.",
            "The installer you download is now called ScreenSnip instead of MITERIOSnap."),
        new("0.4.45",
            "MITERIO Snap is now called ScreenSnip. Same app, same settings, same captures - only the name on the window, the shortcut and Add/Remove Programs has changed.",
            "Your files have not moved. They are exactly where they were."),
        new("0.4.11",
            "Settings is now six tabs instead of one long scrolling page."),
        new("0.4.10",
            "Duplicate a capture straight from its tile, or from the Library menu."),
    ];
}
