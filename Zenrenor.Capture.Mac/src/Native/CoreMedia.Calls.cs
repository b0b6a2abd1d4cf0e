using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace Zenrenor.Capture.Mac.Native;

// P/Invoke bindings for macOS CoreMedia: sample buffers, block buffers and audio formats.
[SupportedOSPlatform("macos")]
internal static unsafe partial class CoreMedia
{
    private const string Library = "/System/Library/Frameworks/CoreMedia.framework/CoreMedia";

    // kCMSampleBufferFlag_AudioBufferList_Assure16ByteAlignment.
    internal const uint AudioBufferListAssure16ByteAlignment = 1;

    [LibraryImport(Library)]
    internal static partial IntPtr CMSampleBufferGetImageBuffer(IntPtr sampleBuffer);

    [LibraryImport(Library)]
    internal static partial CMTime CMSampleBufferGetPresentationTimeStamp(IntPtr sampleBuffer);

    [LibraryImport(Library)]
    internal static partial IntPtr CMSampleBufferGetFormatDescription(IntPtr sampleBuffer);

    [LibraryImport(Library)]
    internal static partial nint CMSampleBufferGetNumSamples(IntPtr sampleBuffer);

    [LibraryImport(Library)]
    internal static partial IntPtr CMSampleBufferGetDataBuffer(IntPtr sampleBuffer);

    [LibraryImport(Library)]
    internal static partial AudioStreamBasicDescription* CMAudioFormatDescriptionGetStreamBasicDescription(IntPtr formatDescription);

    /// <summary>
    /// The block buffer handed back is retained, so the caller releases it.
    /// </summary>
    [LibraryImport(Library)]
    internal static partial int CMSampleBufferGetAudioBufferListWithRetainedBlockBuffer(
        IntPtr sampleBuffer, out nuint bufferListSizeNeeded, IntPtr bufferList, nuint bufferListSize,
        IntPtr structureAllocator, IntPtr memoryAllocator, uint flags, out IntPtr blockBuffer);

    [LibraryImport(Library)]
    internal static partial nuint CMBlockBufferGetDataLength(IntPtr blockBuffer);

    [LibraryImport(Library)]
    internal static partial int CMBlockBufferCopyDataBytes(IntPtr blockBuffer, nuint offset, nuint length, byte* destination);

    [LibraryImport(Library)]
    internal static partial int CMBlockBufferCreateWithMemoryBlock(
        IntPtr allocator, IntPtr memoryBlock, nuint blockLength, IntPtr blockAllocator, IntPtr customBlockSource,
        nuint offsetToData, nuint dataLength, uint flags, out IntPtr blockBuffer);

    [LibraryImport(Library)]
    internal static partial int CMBlockBufferReplaceDataBytes(byte* source, IntPtr destinationBuffer, nuint offsetIntoDestination, nuint dataLength);

    [LibraryImport(Library)]
    internal static partial int CMAudioFormatDescriptionCreate(
        IntPtr allocator, in AudioStreamBasicDescription description, nuint layoutSize, IntPtr layout,
        nuint magicCookieSize, IntPtr magicCookie, IntPtr extensions, out IntPtr formatDescription);

    /// <summary>
    /// The sample buffer created here is +1 and the caller releases it.
    /// </summary>
    [LibraryImport(Library)]
    internal static partial int CMAudioSampleBufferCreateReadyWithPacketDescriptions(
        IntPtr allocator, IntPtr dataBuffer, IntPtr formatDescription, nint numSamples, CMTime presentationTimeStamp,
        IntPtr packetDescriptions, out IntPtr sampleBuffer);

    /// <summary>All the bytes a sample buffer's data buffer holds, or null when it has none.</summary>
    internal static byte[]? DataBytes(IntPtr sampleBuffer)
    {
        // A Get call, so the block buffer is not retained and is not released here. It lives only
        // as long as the sample buffer does.
        var block = CMSampleBufferGetDataBuffer(sampleBuffer);
        if (block == IntPtr.Zero) return null;
        var length = CMBlockBufferGetDataLength(block);
        // A zero length gives an empty array and not null. Null means there is no data buffer or
        // the copy failed.
        var bytes = new byte[(int)length];
        // The array is pinned only for the native copy. A non-zero status drops the bytes.
        fixed (byte* destination = bytes)
            return CMBlockBufferCopyDataBytes(block, 0, length, destination) == 0 ? bytes : null;
    }
}

// P/Invoke bindings for macOS CoreVideo pixel buffers.
[SupportedOSPlatform("macos")]
internal static partial class CoreVideo
{
    internal const string Library = "/System/Library/Frameworks/CoreVideo.framework/CoreVideo";

    /// <summary>
    /// A four-character code, one ASCII letter per byte: 0x42 'B', 0x47 'G', 0x52 'R', 0x41 'A'.
    /// </summary>
    internal const uint PixelFormat32Bgra = 0x42475241; // 'BGRA'
    /// <summary>
    /// Unlock must be passed the same flags that were used to lock.
    /// </summary>
    internal const ulong LockReadOnly = 1;

    [LibraryImport(Library)]
    internal static partial int CVPixelBufferLockBaseAddress(IntPtr pixelBuffer, ulong lockFlags);

    [LibraryImport(Library)]
    internal static partial int CVPixelBufferUnlockBaseAddress(IntPtr pixelBuffer, ulong lockFlags);

    [LibraryImport(Library)]
    internal static partial IntPtr CVPixelBufferGetBaseAddress(IntPtr pixelBuffer);

    [LibraryImport(Library)]
    internal static partial nuint CVPixelBufferGetBytesPerRow(IntPtr pixelBuffer);

    [LibraryImport(Library)]
    internal static partial nuint CVPixelBufferGetWidth(IntPtr pixelBuffer);

    [LibraryImport(Library)]
    internal static partial nuint CVPixelBufferGetHeight(IntPtr pixelBuffer);

    [LibraryImport(Library)]
    internal static partial int CVPixelBufferPoolCreatePixelBuffer(IntPtr allocator, IntPtr pool, out IntPtr pixelBuffer);

    [LibraryImport(Library)]
    internal static partial void CVPixelBufferRelease(IntPtr pixelBuffer);

    internal static IntPtr PixelFormatTypeKey => CoreFoundation.Exported(Library, "kCVPixelBufferPixelFormatTypeKey");

    /// <summary>
    /// Copies a locked-for-reading 32-bit BGRA pixel buffer into tightly packed rows.
    /// </summary>
    internal static byte[]? CopyBgra(IntPtr pixelBuffer, out int width, out int height)
    {
        // Width and height can be read without locking. Checking them before the lock means the
        // finally only ever unlocks a buffer that was locked.
        width = (int)CVPixelBufferGetWidth(pixelBuffer);
        height = (int)CVPixelBufferGetHeight(pixelBuffer);
        if (width <= 0 || height <= 0 || CVPixelBufferLockBaseAddress(pixelBuffer, LockReadOnly) != 0) return null;
        try
        {
            var source = CVPixelBufferGetBaseAddress(pixelBuffer);
            // Rows may be padded. For example, width 1000 gives rowBytes 4000, and a stride of
            // 4032 leaves 32 padding bytes per row that are not copied.
            var stride = (int)CVPixelBufferGetBytesPerRow(pixelBuffer);
            var rowBytes = width * 4;
            if (source == IntPtr.Zero || stride < rowBytes) return null;
            // The output is packed with no padding, so 1000×500 gives exactly 2,000,000 bytes.
            var pixels = new byte[rowBytes * height];
            for (int row = 0; row < height; row++)
                Marshal.Copy(source + row * stride, pixels, row * rowBytes, rowBytes);
            return pixels;
        }
        finally
        {
            // Uses the same read-only flag that was used to lock.
            CVPixelBufferUnlockBaseAddress(pixelBuffer, LockReadOnly);
        }
    }
}
