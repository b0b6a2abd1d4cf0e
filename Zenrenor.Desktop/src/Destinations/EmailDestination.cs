using System.Runtime.InteropServices;
using Zenrenor.Core.Destinations;

namespace Zenrenor.Desktop.Destinations;

/// <summary>
/// Email through Simple MAPI: the person's own mail program opens a new message with the capture
/// attached, and nothing is sent until they send it.
/// </summary>
/// <remarks>
/// Where no mail program answers, the capture's location goes to the clipboard instead, so it can
/// still be attached by hand.
/// </remarks>
internal sealed class EmailDestination(Action<string> setClipboardText) : ICaptureDestination
{
    private const uint MapiLogonUi = 0x1;
    private const uint MapiDialog = 0x8;
    private const uint SuccessSuccess = 0;
    private const uint MapiUserAbort = 1;

    /// <summary>No position: the mail program places the attachment at the end.</summary>
    private const uint NoPosition = 0xFFFFFFFF;

    private readonly Action<string> _setClipboardText = setClipboardText;

    public string Id => "email";

    public string DisplayName => "Email";

    public bool LeavesThisMachine => true;

    public DestinationAvailability Availability => DestinationAvailability.Ready;

    public Task<DestinationResult> SendAsync(
        DestinationPayload payload, CancellationToken cancellationToken = default) =>
        Task.FromResult(Compose(payload));

    private DestinationResult Compose(DestinationPayload payload)
    {
        if (!File.Exists(payload.FilePath))
        {
            return DestinationResult.Fail("The capture file is missing, so there is nothing to attach.");
        }

        var subject = payload.Title ?? Path.GetFileName(payload.FilePath);
        // Simple MAPI replaces the character at the attachment's position, so a placed attachment
        // gets a space of its own at the start of the body.
        var body = payload.EmailPlaceInMessageText ? " " + payload.Description : payload.Description;

        var file = new MapiFileDesc
        {
            Position = payload.EmailPlaceInMessageText ? 0 : NoPosition,
            PathName = payload.FilePath,
            FileName = Path.GetFileName(payload.FilePath),
        };
        var files = Marshal.AllocHGlobal(Marshal.SizeOf<MapiFileDesc>());
        var written = false;
        try
        {
            Marshal.StructureToPtr(file, files, false);
            written = true;
            var message = new MapiMessage
            {
                Subject = subject,
                NoteText = body,
                FileCount = 1,
                Files = files,
            };

            uint result;
            try
            {
                result = MAPISendMailW(IntPtr.Zero, IntPtr.Zero, ref message, MapiLogonUi | MapiDialog, 0);
            }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
            {
                result = uint.MaxValue;
            }

            if (result == SuccessSuccess)
            {
                return DestinationResult.Ok("A new email was opened with the capture attached. Nothing has been sent.");
            }
            if (result == MapiUserAbort)
            {
                return DestinationResult.Fail("The email was closed without sending.");
            }

            _setClipboardText(payload.FilePath);
            return DestinationResult.Fail(
                "No email program answered. The capture's location was copied, so you can attach it yourself.");
        }
        finally
        {
            if (written) Marshal.DestroyStructure<MapiFileDesc>(files);
            Marshal.FreeHGlobal(files);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiMessage
    {
        public uint Reserved;
        public string? Subject;
        public string? NoteText;
        public string? MessageType;
        public string? DateReceived;
        public string? ConversationId;
        public uint Flags;
        public IntPtr Originator;
        public uint RecipCount;
        public IntPtr Recips;
        public uint FileCount;
        public IntPtr Files;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MapiFileDesc
    {
        public uint Reserved;
        public uint Flags;
        public uint Position;
        public string PathName;
        public string? FileName;
        public IntPtr FileType;
    }

    [DllImport("mapi32.dll", CharSet = CharSet.Unicode)]
    private static extern uint MAPISendMailW(IntPtr session, IntPtr uiParam, ref MapiMessage message, uint flags, uint reserved);
}
