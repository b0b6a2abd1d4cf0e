using System.Runtime.InteropServices;

namespace Zenrenor.Capture.Windows.Recording.Interop;

// Media Foundation interfaces (mfobjects.h, mfidl.h, mfreadwrite.h). Each declares every vtable
// slot up to the last method called, in the header's order; the slots after it are left out.
// IMFMediaType and IMFActivate add nothing that is called, so they reach the attribute methods
// through IMFAttributes itself.

[ComImport]
[Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFAttributes
{
    [PreserveSig] int Slot_00_GetItem();
    [PreserveSig] int Slot_01_GetItemType();
    [PreserveSig] int Slot_02_CompareItem();
    [PreserveSig] int Slot_03_Compare();
    [PreserveSig] int GetUINT32(in Guid key, out uint value);
    [PreserveSig] int GetUINT64(in Guid key, out ulong value);
    [PreserveSig] int Slot_06_GetDouble();
    [PreserveSig] int Slot_07_GetGUID();
    [PreserveSig] int Slot_08_GetStringLength();
    [PreserveSig] int Slot_09_GetString();

    /// <summary>The string is allocated with CoTaskMemAlloc and freed by the caller.</summary>
    [PreserveSig] int GetAllocatedString(in Guid key, out nint value, out uint length);

    [PreserveSig] int Slot_11_GetBlobSize();
    [PreserveSig] int Slot_12_GetBlob();
    [PreserveSig] int Slot_13_GetAllocatedBlob();
    [PreserveSig] int Slot_14_GetUnknown();
    [PreserveSig] int Slot_15_SetItem();
    [PreserveSig] int Slot_16_DeleteItem();
    [PreserveSig] int Slot_17_DeleteAllItems();
    [PreserveSig] int SetUINT32(in Guid key, uint value);
    [PreserveSig] int SetUINT64(in Guid key, ulong value);
    [PreserveSig] int Slot_20_SetDouble();
    [PreserveSig] int SetGUID(in Guid key, in Guid value);
    [PreserveSig] int SetString(in Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);
}

[ComImport]
[Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaType : IMFAttributes
{
}

[ComImport]
[Guid("7fee9e9a-4a89-47a6-899c-b6a53a70fb67")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFActivate : IMFAttributes
{
}

[ComImport]
[Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFSample
{
    // IMFSample derives from IMFAttributes, whose thirty slots come first; none is called on a sample.
    [PreserveSig] int Slot_00_GetItem();
    [PreserveSig] int Slot_01_GetItemType();
    [PreserveSig] int Slot_02_CompareItem();
    [PreserveSig] int Slot_03_Compare();
    [PreserveSig] int Slot_04_GetUINT32();
    [PreserveSig] int Slot_05_GetUINT64();
    [PreserveSig] int Slot_06_GetDouble();
    [PreserveSig] int Slot_07_GetGUID();
    [PreserveSig] int Slot_08_GetStringLength();
    [PreserveSig] int Slot_09_GetString();
    [PreserveSig] int Slot_10_GetAllocatedString();
    [PreserveSig] int Slot_11_GetBlobSize();
    [PreserveSig] int Slot_12_GetBlob();
    [PreserveSig] int Slot_13_GetAllocatedBlob();
    [PreserveSig] int Slot_14_GetUnknown();
    [PreserveSig] int Slot_15_SetItem();
    [PreserveSig] int Slot_16_DeleteItem();
    [PreserveSig] int Slot_17_DeleteAllItems();
    [PreserveSig] int Slot_18_SetUINT32();
    [PreserveSig] int Slot_19_SetUINT64();
    [PreserveSig] int Slot_20_SetDouble();
    [PreserveSig] int Slot_21_SetGUID();
    [PreserveSig] int Slot_22_SetString();
    [PreserveSig] int Slot_23_SetBlob();
    [PreserveSig] int Slot_24_SetUnknown();
    [PreserveSig] int Slot_25_LockStore();
    [PreserveSig] int Slot_26_UnlockStore();
    [PreserveSig] int Slot_27_GetCount();
    [PreserveSig] int Slot_28_GetItemByIndex();
    [PreserveSig] int Slot_29_CopyAllItems();

    [PreserveSig] int Slot_30_GetSampleFlags();
    [PreserveSig] int Slot_31_SetSampleFlags();
    [PreserveSig] int Slot_32_GetSampleTime();

    /// <summary>In 100-nanosecond units.</summary>
    [PreserveSig] int SetSampleTime(long sampleTime);

    [PreserveSig] int Slot_34_GetSampleDuration();
    [PreserveSig] int SetSampleDuration(long sampleDuration);
    [PreserveSig] int Slot_36_GetBufferCount();
    [PreserveSig] int Slot_37_GetBufferByIndex();
    [PreserveSig] int ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
    [PreserveSig] int AddBuffer(IMFMediaBuffer buffer);
}

[ComImport]
[Guid("045fa593-8799-42b8-bc8d-8968c6453507")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaBuffer
{
    [PreserveSig] int Lock(out nint buffer, out int maxLength, out int currentLength);
    [PreserveSig] int Unlock();
    [PreserveSig] int Slot_02_GetCurrentLength();
    [PreserveSig] int SetCurrentLength(int currentLength);
}

[ComImport]
[Guid("70ae66f2-c809-4e4f-8915-bdcb406b7993")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFSourceReader
{
    [PreserveSig] int Slot_00_GetStreamSelection();
    [PreserveSig] int SetStreamSelection(uint streamIndex, [MarshalAs(UnmanagedType.Bool)] bool selected);
    [PreserveSig] int GetNativeMediaType(uint streamIndex, uint mediaTypeIndex, out IMFMediaType mediaType);
    [PreserveSig] int GetCurrentMediaType(uint streamIndex, out IMFMediaType mediaType);
    [PreserveSig] int SetCurrentMediaType(uint streamIndex, nint reserved, IMFMediaType mediaType);

    /// <summary>An empty time format means the position is in 100-nanosecond units (VT_I8).</summary>
    [PreserveSig] int SetCurrentPosition(ref Guid timeFormat, ref PropVariant position);

    /// <summary>The sample is null at the end of the stream and on a stream tick.</summary>
    [PreserveSig] int ReadSample(uint streamIndex, uint controlFlags, out uint actualStreamIndex, out int streamFlags, out long timestamp, out IMFSample sample);
}

[ComImport]
[Guid("3137f1cd-fe5e-4805-a5d8-fb477448cb3d")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFSinkWriter
{
    [PreserveSig] int AddStream(IMFMediaType targetMediaType, out int streamIndex);
    [PreserveSig] int SetInputMediaType(int streamIndex, IMFMediaType inputMediaType, IMFAttributes? encodingParameters);
    [PreserveSig] int BeginWriting();
    [PreserveSig] int WriteSample(int streamIndex, IMFSample sample);
    [PreserveSig] int Slot_04_SendStreamTick();
    [PreserveSig] int Slot_05_PlaceMarker();
    [PreserveSig] int Slot_06_NotifyEndOfSegment();
    [PreserveSig] int Slot_07_Flush();

    /// <summary>IMFSinkWriter::Finalize, renamed so it does not read as a finaliser.</summary>
    [PreserveSig] int FinalizeWriter();
}

[ComImport]
[Guid("279a808d-aec7-40c8-9c6b-a6b492c78a66")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaSource
{
    // IMFMediaEventGenerator's four slots, then IMFMediaSource's own.
    [PreserveSig] int Slot_00_GetEvent();
    [PreserveSig] int Slot_01_BeginGetEvent();
    [PreserveSig] int Slot_02_EndGetEvent();
    [PreserveSig] int Slot_03_QueueEvent();
    [PreserveSig] int Slot_04_GetCharacteristics();
    [PreserveSig] int Slot_05_CreatePresentationDescriptor();
    [PreserveSig] int Slot_06_Start();
    [PreserveSig] int Slot_07_Stop();
    [PreserveSig] int Slot_08_Pause();
    [PreserveSig] int Shutdown();
}
