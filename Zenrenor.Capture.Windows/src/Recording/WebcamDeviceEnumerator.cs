// Zenrenor - webcam device enumeration via Media Foundation.
namespace Zenrenor.Capture.Windows.Recording;

using System.Runtime.InteropServices;
using Zenrenor.Capture.Windows.Recording.Interop;
using Zenrenor.Core.Recording;

public sealed class WebcamDeviceEnumerator
{
    public IReadOnlyList<WebcamDevice> Enumerate()
    {
        ComApartment? apartment = null;
        var mfStartupSucceeded = false;
        try
        {
            // This class is its own entry point for live enumeration, so it enters its
            // own COM apartment, as WebcamCaptureSource does for its capture thread.
            apartment = ComApartment.Enter();

            // Startup is balanced by shutdown in finally, but only when it succeeded.
            if (MF.MFStartup() < 0)
                return Array.Empty<WebcamDevice>();
            mfStartupSucceeded = true;

            if (MF.MFCreateAttributes(out var attrs, 1) < 0)
                return Array.Empty<WebcamDevice>();
            try
            {
                if (attrs.SetGUID(MFDevice.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE, MFDevice.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_GUID) < 0)
                    return Array.Empty<WebcamDevice>();

                // Zero devices with a valid array give an empty list.
                if (MFDevice.MFEnumDeviceSources(attrs, out var arrayPtr, out var count) < 0 || arrayPtr == IntPtr.Zero)
                    return Array.Empty<WebcamDevice>();

                try
                {
                    return ReadDevices(arrayPtr, count);
                }
                finally
                {
                    // Frees the array itself; each element is released separately in ReadDevices.
                    MFDevice.CoTaskMemFree(arrayPtr);
                }
            }
            finally
            {
                Marshal.ReleaseComObject(attrs);
            }
        }
        catch (Exception)
        {
            // A broken or absent video capture stack degrades to "no cameras", never an
            // exception out to the caller.
            return Array.Empty<WebcamDevice>();
        }
        finally
        {
            // Shutdown comes after the attributes and activates are released.
            if (mfStartupSucceeded)
            {
                MF.MFShutdown();
            }
            apartment?.Dispose();
        }
    }

    private static List<WebcamDevice> ReadDevices(IntPtr arrayPtr, uint count)
    {
        var devices = new List<WebcamDevice>((int)count);
        for (var i = 0; i < count; i++)
        {
            // The array holds count IMFActivate pointers that the caller owns.
            var itemPtr = Marshal.ReadIntPtr(arrayPtr, i * IntPtr.Size);
            if (itemPtr == IntPtr.Zero) continue;

            object? obj = null;
            try
            {
                // The whole per-item read stays inside this try, so a failure on one
                // entry does not abort the others.
                obj = Marshal.GetObjectForIUnknown(itemPtr);
                // An entry that is not IMFActivate is skipped, and its raw reference is still
                // released in finally.
                if (obj is not IMFActivate activate) continue;

                var friendlyName = ReadString(activate, MFDevice.MF_DEVSOURCE_ATTRIBUTE_FRIENDLY_NAME);
                var symbolicLink = ReadString(activate, MFDevice.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK);
                // The symbolic link is the device id that WebcamCaptureSource opens, so an entry
                // without one is unusable.
                if (string.IsNullOrEmpty(symbolicLink)) continue;

                devices.Add(new WebcamDevice { Id = symbolicLink, Name = string.IsNullOrEmpty(friendlyName) ? "Camera" : friendlyName! });
            }
            catch (Exception)
            {
                // Skip this entry rather than failing the whole enumeration - a single bad
                // device record must not hide every other working webcam.
                continue;
            }
            finally
            {
                if (obj is not null)
                {
                    // Drops the runtime wrapper's reference; the array's own reference is released
                    // next.
                    Marshal.ReleaseComObject(obj);
                }
                // Releases the reference the enumeration array handed over, for every non-null
                // entry, whether or not it was read successfully.
                Marshal.Release(itemPtr);
            }
        }
        return devices;
    }

    private static string? ReadString(IMFActivate activate, Guid key)
    {
        // The string is allocated by Media Foundation and must be freed with CoTaskMemFree after
        // it is copied.
        if (activate.GetAllocatedString(key, out var strPtr, out _) < 0 || strPtr == IntPtr.Zero)
            return null;
        try
        {
            return Marshal.PtrToStringUni(strPtr);
        }
        finally
        {
            MFDevice.CoTaskMemFree(strPtr);
        }
    }
}
