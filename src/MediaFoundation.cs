/*
 * The Media Foundation COM interfaces that Mp4Sink drives, declared as Windows declares them: each
 * vtable slot in Windows' order up to the last one Mp4Sink calls, every method returning its
 * HRESULT. IMFMediaType and IMFSample begin with IMFAttributes' slots.
 */
using System;
using System.Runtime.InteropServices;

namespace Valroria;

/// A video format description (IMFAttributes, then its own slots).
[ComImport, Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IMFMediaType
{
    /// <summary>
    /// The runtime puts IUnknown's three slots ahead of this one, so GetItem is slot 3. Declaration
    /// order alone fixes each slot, so removing or reordering any method, used or not, shifts every
    /// later call onto the wrong native method.
    /// </summary>
    [PreserveSig] int GetItem(ref Guid key, IntPtr value);
    [PreserveSig] int GetItemType(ref Guid key, out int type);
    [PreserveSig] int CompareItem(ref Guid key, IntPtr value, out bool result);
    [PreserveSig] int Compare(IntPtr theirs, int matchType, out bool result);
    /// <summary>
    /// UINT32 arrives in an int of the same 32 bits, so values from 0x80000000 up read negative:
    /// 0x80000000 comes back as −2147483648.
    /// </summary>
    [PreserveSig] int GetUINT32(ref Guid key, out int value);
    [PreserveSig] int GetUINT64(ref Guid key, out long value);
    [PreserveSig] int GetDouble(ref Guid key, out double value);
    [PreserveSig] int GetGUID(ref Guid key, out Guid value);
    [PreserveSig] int GetStringLength(ref Guid key, out int length);
    [PreserveSig] int GetString(ref Guid key, IntPtr value, int size, out int length);
    [PreserveSig] int GetAllocatedString(ref Guid key, out IntPtr value, out int length);
    [PreserveSig] int GetBlobSize(ref Guid key, out int size);
    [PreserveSig] int GetBlob(ref Guid key, IntPtr buffer, int size, out int blobSize);
    [PreserveSig] int GetAllocatedBlob(ref Guid key, out IntPtr buffer, out int size);
    [PreserveSig] int GetUnknown(ref Guid key, ref Guid iid, out IntPtr unknown);
    [PreserveSig] int SetItem(ref Guid key, IntPtr value);
    [PreserveSig] int DeleteItem(ref Guid key);
    [PreserveSig] int DeleteAllItems();
    [PreserveSig] int SetUINT32(ref Guid key, int value);
    /// <summary>
    /// Media Foundation packs pairs such as frame width and height into one UINT64 with the first
    /// value in the high 32 bits, so 1920×1080 is (1920L &lt;&lt; 32) | 1080.
    /// </summary>
    [PreserveSig] int SetUINT64(ref Guid key, long value);
    [PreserveSig] int SetDouble(ref Guid key, double value);
    /// <summary>
    /// Any slot added after this one must continue Windows' order exactly, with none skipped.
    /// </summary>
    [PreserveSig] int SetGUID(ref Guid key, ref Guid value);
}

/// A media sample: buffers with a time and duration (IMFAttributes, then its own slots).
[ComImport, Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IMFSample
{
    /// <summary>
    /// A ComImport interface gets no vtable slots from a C# base interface, so the IMFAttributes
    /// methods are declared again here instead of inherited.
    /// </summary>
    [PreserveSig] int GetItem(ref Guid key, IntPtr value);
    [PreserveSig] int GetItemType(ref Guid key, out int type);
    [PreserveSig] int CompareItem(ref Guid key, IntPtr value, out bool result);
    [PreserveSig] int Compare(IntPtr theirs, int matchType, out bool result);
    [PreserveSig] int GetUINT32(ref Guid key, out int value);
    [PreserveSig] int GetUINT64(ref Guid key, out long value);
    [PreserveSig] int GetDouble(ref Guid key, out double value);
    [PreserveSig] int GetGUID(ref Guid key, out Guid value);
    [PreserveSig] int GetStringLength(ref Guid key, out int length);
    [PreserveSig] int GetString(ref Guid key, IntPtr value, int size, out int length);
    [PreserveSig] int GetAllocatedString(ref Guid key, out IntPtr value, out int length);
    [PreserveSig] int GetBlobSize(ref Guid key, out int size);
    [PreserveSig] int GetBlob(ref Guid key, IntPtr buffer, int size, out int blobSize);
    [PreserveSig] int GetAllocatedBlob(ref Guid key, out IntPtr buffer, out int size);
    [PreserveSig] int GetUnknown(ref Guid key, ref Guid iid, out IntPtr unknown);
    [PreserveSig] int SetItem(ref Guid key, IntPtr value);
    [PreserveSig] int DeleteItem(ref Guid key);
    [PreserveSig] int DeleteAllItems();
    [PreserveSig] int SetUINT32(ref Guid key, int value);
    [PreserveSig] int SetUINT64(ref Guid key, long value);
    [PreserveSig] int SetDouble(ref Guid key, double value);
    [PreserveSig] int SetGUID(ref Guid key, ref Guid value);
    /// <summary>
    /// The string is marshalled as a pointer to null-terminated UTF-16 text, the form the native
    /// method takes.
    /// </summary>
    [PreserveSig] int SetString(ref Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);
    [PreserveSig] int SetBlob(ref Guid key, IntPtr buffer, int size);
    [PreserveSig] int SetUnknown(ref Guid key, IntPtr unknown);
    [PreserveSig] int LockStore();
    [PreserveSig] int UnlockStore();
    [PreserveSig] int GetCount(out int count);
    [PreserveSig] int GetItemByIndex(int index, out Guid key, IntPtr value);
    [PreserveSig] int CopyAllItems(IntPtr dest);
    /// <summary>
    /// IMFSample's own slots begin here, after the 30 that belong to IMFAttributes.
    /// </summary>
    [PreserveSig] int GetSampleFlags(out int flags);
    [PreserveSig] int SetSampleFlags(int flags);
    [PreserveSig] int GetSampleTime(out long time);
    /// <summary>
    /// Sample times and durations are in 100-nanosecond units, so one frame at 30 per second lasts
    /// 10,000,000 / 30 ≈ 333,333.
    /// </summary>
    [PreserveSig] int SetSampleTime(long time);
    [PreserveSig] int GetSampleDuration(out long duration);
    [PreserveSig] int SetSampleDuration(long duration);
    [PreserveSig] int GetBufferCount(out int count);
    [PreserveSig] int GetBufferByIndex(int index, out IMFMediaBuffer buffer);
    [PreserveSig] int ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
    [PreserveSig] int AddBuffer(IMFMediaBuffer buffer);
}

/// A block of memory holding media data.
[ComImport, Guid("045FA593-8799-42b8-BC8D-8968C6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IMFMediaBuffer
{
    /// <summary>
    /// The pointer stays valid only until the matching Unlock, and each Lock needs one. maxLength
    /// is the capacity and currentLength the bytes now counted as data.
    /// </summary>
    [PreserveSig] int Lock(out IntPtr buffer, out int maxLength, out int currentLength);
    [PreserveSig] int Unlock();
    [PreserveSig] int GetCurrentLength(out int length);
    /// <summary>
    /// After writing through the locked pointer, this sets how many bytes count as data. It may not
    /// exceed the maxLength that Lock reported.
    /// </summary>
    [PreserveSig] int SetCurrentLength(int length);
}

/// Encodes samples into a media file.
[ComImport, Guid("3137f1cd-fe5e-4805-a5d8-fb477448cb3d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IMFSinkWriter
{
    /// <summary>
    /// The sink writer expects AddStream, then SetInputMediaType on the returned index, then
    /// BeginWriting, the WriteSample calls and finally DoFinalize. streamIndex ties each later call
    /// to this stream.
    /// </summary>
    [PreserveSig] int AddStream(IMFMediaType targetType, out int streamIndex);
    /// <summary>
    /// encodingParameters is an IMFAttributes pointer taken as a raw IntPtr, so IntPtr.Zero passes
    /// none.
    /// </summary>
    [PreserveSig] int SetInputMediaType(int streamIndex, IMFMediaType inputType, IntPtr encodingParameters);
    /// <summary>
    /// Under PreserveSig a failing HRESULT arrives as a negative int, not an exception, so each
    /// caller must check it before going on.
    /// </summary>
    [PreserveSig] int BeginWriting();
    [PreserveSig] int WriteSample(int streamIndex, IMFSample sample);
    [PreserveSig] int SendStreamTick(int streamIndex, long timestamp);
    [PreserveSig] int PlaceMarker(int streamIndex, IntPtr context);
    [PreserveSig] int NotifyEndOfSegment(int streamIndex);
    [PreserveSig] int Flush(int streamIndex);
    /// <summary>
    /// This completes the output file, and no sample may be written after it.
    /// </summary>
    [PreserveSig] int DoFinalize();
}
