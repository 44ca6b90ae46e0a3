/*
 * Turns a stream of timestamped 32-bit frames into either an animated GIF or an H.264 MP4 behind
 * one interface. Callers feed frames in time order through Add, call Finish once with the end
 * time, then Dispose. GifSink writes the file itself: it holds each changed frame back until the
 * next change so it knows how long to show it. It quantizes every frame to its own 256-colour
 * palette and hands the indices to LzwEncoder. Mp4Sink wraps the Media Foundation sink writer and
 * copies each frame into a media buffer stamped with its time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Capture;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Valroria;

/// Consumes captured frames (BGRA, top-down).
interface IFrameSink : IDisposable
{
    /// <summary>
    /// Both sinks lock the rectangle 0,0,w,h of frame as 32bpp ARGB, so frame must be at least that
    /// large. The time becomes the frame's timestamp.
    /// </summary>
    void Add(Bitmap frame, TimeSpan time);
    void Finish(TimeSpan end);
}

/// Animated GIF written directly (per-frame local palette, LZW compression, NETSCAPE looping).
class GifSink : IFrameSink
{
    readonly Stream fs;
    readonly int w, h;
    /// <summary>
    /// last holds the raw pixels of the most recent frame that differed, and cur is a scratch
    /// buffer. The two are swapped rather than reallocated.
    /// </summary>
    int[]? last, cur;
    /// <summary>
    /// The newest changed frame, already quantized. It waits for its delay, which is known only
    /// when the next change or Finish arrives.
    /// </summary>
    byte[]? pendingIdx;
    Color[]? pendingPal;
    TimeSpan pendingTime;

    // Color statistics, grid per frame, reused across frames (quantization is
    // the hot spot for long recordings, so no per-frame allocation).
    readonly int[] count = new int[32768];
    readonly long[] sr = new long[32768], sg = new long[32768], sb = new long[32768];
    readonly short[] lut = new short[32768]; // -1 = not mapped yet this frame

    public GifSink(string path, int w, int h)
    {
        this.w = w; this.h = h;
        fs = new BufferedStream(File.Create(path), 64 * 1024);
        Write("GIF89a");
        Short(w); Short(h);
        fs.WriteByte(0x70); fs.WriteByte(0); fs.WriteByte(0);             // no global table, resolution 8
        fs.Write(new byte[] { 0x21, 0xFF, 0x0B }, 0, 3); Write("NETSCAPE2.0");
        fs.Write(new byte[] { 3, 1, 0, 0, 0 }, 0, 5);                     // loop forever
    }
    void Write(string s) { foreach (char c in s) fs.WriteByte((byte)c); }
    /// <summary>
    /// Writes v as two little-endian bytes, the order GIF uses for every 16-bit field. Only the low
    /// 16 bits are kept.
    /// </summary>
    void Short(int v) { fs.WriteByte((byte)(v & 0xFF)); fs.WriteByte((byte)((v >> 8) & 0xFF)); }

    public void Add(Bitmap frame, TimeSpan time)
    {
        cur ??= new int[w * h];
        var d = frame.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        Marshal.Copy(d.Scan0, cur, 0, cur.Length);
        frame.UnlockBits(d);
        if (last != null && Same(cur, last)) return;   // unchanged: the previous frame's delay just grows
        // Example: frames at 0 ms, 40 ms (identical) and 100 ms. The first frame is written with a
        // 100 ms delay when the third arrives.
        if (pendingIdx != null)
            WriteFrame(pendingIdx, pendingPal!, time - pendingTime);
        pendingIdx = new byte[w * h];
        pendingPal = Quantize(cur, pendingIdx);
        pendingTime = time;
        (last, cur) = (cur, last);          // keep raw pixels for the next comparison
    }

    static bool Same(int[] a, int[] b)
    {
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false; return true;
    }

    public void Finish(TimeSpan end)
    {
        if (pendingIdx != null)
        {
            var lastDelay = end - pendingTime;
            // The final frame gets end minus its start, but at least 100 ms, so stopping right
            // after a change does not give a near-zero last delay.
            WriteFrame(pendingIdx, pendingPal!, TimeSpan.FromMilliseconds(Math.Max(100, lastDelay.TotalMilliseconds)));
        }
        fs.WriteByte(0x3B); // trailer
    }

    /// Popularity quantization on a 32x32x32 RGB grid: the 256 busiest colors
    /// form the palette, every other occupied color maps to its nearest entry.
    Color[] Quantize(int[] px, byte[] outIdx)
    {
        Array.Clear(count, 0, count.Length);
        Array.Clear(sr, 0, sr.Length); Array.Clear(sg, 0, sg.Length); Array.Clear(sb, 0, sb.Length);
        for (int i = 0; i < px.Length; i++)
        {
            int c = px[i], r = (c >> 16) & 0xFF, g = (c >> 8) & 0xFF, b = c & 0xFF;
            // Keeps the top 5 bits of each channel. For example, (200,100,50) gives 25,12,6 and
            // key 25*1024+12*32+6 = 25990, one of 32768 cells.
            int key = (r >> 3) << 10 | (g >> 3) << 5 | (b >> 3);
            // The running sums let each cell's colour be the average of the real pixels that fell
            // into it, not the cell's corner value.
            count[key]++; sr[key] += r; sg[key] += g; sb[key] += b;
        }
        // occupied colors, busiest first
        var occupied = new List<int>();
        for (int k = 0; k < count.Length; k++) if (count[k] > 0) occupied.Add(k);
        // The list is cut only when more than 256 cells are used. With fewer, every occupied cell
        // gets its own entry in key order.
        if (occupied.Count > 256) { occupied.Sort((a, b) => count[b].CompareTo(count[a])); occupied = occupied.GetRange(0, 256); }
        var pal = new Color[256];
        for (int i = 0; i < occupied.Count; i++)
        {
            int k = occupied[i], n = count[k];
            pal[i] = Color.FromArgb((int)(sr[k] / n), (int)(sg[k] / n), (int)(sb[k] / n));
        }
        for (int i = occupied.Count; i < 256; i++) pal[i] = Color.Black; // unused slots

        // map each cell in the image: per-cell memo over the distinct colors present
        for (int k = 0; k < lut.Length; k++) lut[k] = -1;
        int paletteSize = occupied.Count;
        for (int i = 0; i < px.Length; i++)
        {
            int c = px[i];
            // Recomputes the same 15-bit key as the counting pass. Every lookup therefore hits a
            // cell with a nonzero count, and the averages below never divide by zero.
            int key = ((c >> 16 & 0xFF) >> 3) << 10 | ((c >> 8 & 0xFF) >> 3) << 5 | ((c & 0xFF) >> 3);
            int idx = lut[key];
            if (idx < 0)
            {
                // Matching uses the cell's average colour, not the pixel's own. All pixels of a
                // cell share one index, and the palette search runs once per distinct cell.
                int r = (int)(sr[key] / count[key]), g = (int)(sg[key] / count[key]), b = (int)(sb[key] / count[key]);
                int best = 0, bestD = int.MaxValue;
                for (int p = 0; p < paletteSize; p++)   // weighted per channel, green counts most
                {
                    int dr = pal[p].R - r, dg = pal[p].G - g, db = pal[p].B - b;
                    int d = dr * dr * 3 + dg * dg * 4 + db * db * 2;
                    // A distance of zero, which a cell already in the palette reaches, ends the
                    // search early.
                    if (d < bestD) { bestD = d; best = p; if (d == 0) break; }
                }
                idx = lut[key] = (short)best;
            }
            outIdx[i] = (byte)idx;
        }
        return pal;
    }

    void WriteFrame(byte[] idx, Color[] pal, TimeSpan delay)
    {
        // GIF delays are in hundredths of a second. 33 ms rounds to 3, anything rounding below 2
        // is raised to 2, and the value is capped to fit 16 bits.
        int cs = Math.Max(2, (int)Math.Round(delay.TotalMilliseconds / 10.0));
        fs.Write(new byte[] { 0x21, 0xF9, 0x04, 0x04 }, 0, 4); // graphic control: keep frame, no transparency
        Short(Math.Min(cs, 65535)); fs.WriteByte(0); fs.WriteByte(0);

        fs.WriteByte(0x2C); // image descriptor, full frame
        Short(0); Short(0); Short(w); Short(h);
        fs.WriteByte(0x87); // local table, 256 entries
        foreach (var p in pal) { fs.WriteByte(p.R); fs.WriteByte(p.G); fs.WriteByte(p.B); }
        // The pixel indices follow the 768-byte colour table and are compressed by LzwEncoder
        // straight into the stream.
        new LzwEncoder(idx).Encode(fs);
    }

    /// <summary>
    /// Closes the file. Without a prior Finish, the trailer byte is never written.
    /// </summary>
    public void Dispose() => fs.Dispose();
}

/// H.264/MP4 through the Media Foundation sink writer.
class Mp4Sink : IFrameSink
{
    // --- Media Foundation P/Invoke kernel -----------------------------------
    [DllImport("mfplat.dll")] static extern int MFStartup(int version, int flags);
    [DllImport("mfplat.dll")] static extern int MFShutdown();
    [DllImport("mfplat.dll")] static extern int MFCreateMediaType(out IMFMediaType type);
    [DllImport("mfplat.dll")] static extern int MFCreateSample(out IMFSample sample);
    [DllImport("mfplat.dll")] static extern int MFCreateMemoryBuffer(int maxLength, out IMFMediaBuffer buffer);
    [DllImport("mfreadwrite.dll")] static extern int MFCreateSinkWriterFromURL(
        [MarshalAs(UnmanagedType.LPWStr)] string url, IntPtr byteStream, IntPtr attributes, out IMFSinkWriter writer);

    static void Check(int hr, string what)
    {
        if (hr < 0) throw new COMException("Video encoder: " + what + " failed (0x" + hr.ToString("X8") + ")", hr);
    }

    // GUIDs: major types, subtypes, attribute keys.
    static Guid MT_MAJOR_TYPE = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    static Guid MT_SUBTYPE = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    static Guid MT_AVG_BITRATE = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    static Guid MT_INTERLACE_MODE = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    static Guid MT_FRAME_SIZE = new("1652c33d-d6b2-4012-b834-72030849a37d");
    static Guid MT_FRAME_RATE = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    static Guid MT_PIXEL_ASPECT_RATIO = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    static Guid MT_DEFAULT_STRIDE = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    static Guid MediaType_Video = new("73646976-0000-0010-8000-00AA00389B71");
    static Guid Format_H264 = new("34363248-0000-0010-8000-00AA00389B71");
    static Guid Format_RGB32 = new("00000016-0000-0010-8000-00AA00389B71");

    readonly IMFSinkWriter writer;
    readonly int w, h, fps;
    readonly int stream;
    bool started;
    long lastTime = -1;

    public Mp4Sink(string path, int w, int h, int fps)
    {
        this.w = w; this.h = h; this.fps = fps;
        // Media Foundation is started before any other call here. The started flag records this,
        // so Dispose pairs it with exactly one MFShutdown.
        Check(MFStartup(0x00020070, 0), "startup");
        started = true;
        // A failed setup call releases the writer and the media types and shuts Media Foundation
        // down again.
        IMFMediaType outType = null, inType = null;
        try
        {
            Check(MFCreateSinkWriterFromURL(path, IntPtr.Zero, IntPtr.Zero, out writer), "create writer");

            // Output: H.264 at a quality-tuned bitrate.
            Check(MFCreateMediaType(out outType), "output type");
            Check(outType.SetGUID(ref MT_MAJOR_TYPE, ref MediaType_Video), "major type");
            Check(outType.SetGUID(ref MT_SUBTYPE, ref Format_H264), "subtype");
            // Aims for about 0.12 bits per pixel per frame, clamped to 2–24 Mbit/s. 1920x1080 at 30
            // fps gives 7,464,960, while 640x480 at 30 fps (1,105,920) is raised to 2,000,000.
            long bitrate = Math.Max(2_000_000, Math.Min(24_000_000, (long)((long)w * h * fps * 0.12)));
            Check(outType.SetUINT32(ref MT_AVG_BITRATE, (int)bitrate), "bitrate");
            Check(outType.SetUINT32(ref MT_INTERLACE_MODE, 2), "interlace");
            // Width goes in the high 32 bits and height in the low 32. The frame rate is packed the
            // same way, as fps over 1.
            Check(outType.SetUINT64(ref MT_FRAME_SIZE, ((long)w << 32) | (uint)h), "frame size");
            Check(outType.SetUINT64(ref MT_FRAME_RATE, ((long)fps << 32) | 1), "frame rate");
            Check(outType.SetUINT64(ref MT_PIXEL_ASPECT_RATIO, ((long)1 << 32) | 1), "aspect");
            // The stream index returned here identifies this output in every later writer call.
            Check(writer.AddStream(outType, out stream), "add stream");
            Marshal.ReleaseComObject(outType); outType = null;

            // Input: the BGRA rows we feed (top-down, positive stride).
            Check(MFCreateMediaType(out inType), "input type");
            Check(inType.SetGUID(ref MT_MAJOR_TYPE, ref MediaType_Video), "major type");
            Check(inType.SetGUID(ref MT_SUBTYPE, ref Format_RGB32), "subtype");
            Check(inType.SetUINT32(ref MT_INTERLACE_MODE, 2), "interlace");
            Check(inType.SetUINT32(ref MT_DEFAULT_STRIDE, w * 4), "stride");
            Check(inType.SetUINT64(ref MT_FRAME_SIZE, ((long)w << 32) | (uint)h), "frame size");
            Check(inType.SetUINT64(ref MT_FRAME_RATE, ((long)fps << 32) | 1), "frame rate");
            Check(inType.SetUINT64(ref MT_PIXEL_ASPECT_RATIO, ((long)1 << 32) | 1), "aspect");
            Check(writer.SetInputMediaType(stream, inType, IntPtr.Zero), "input format");
            Marshal.ReleaseComObject(inType); inType = null;

            Check(writer.BeginWriting(), "begin");
        }
        catch
        {
            if (outType != null) Marshal.ReleaseComObject(outType);
            if (inType != null) Marshal.ReleaseComObject(inType);
            Dispose();
            throw;
        }
    }

    public void Add(Bitmap frame, TimeSpan time)
    {
        long ticks = time.Ticks; // 100-ns units already
        // Sample times must keep increasing, so a repeated or earlier time is moved one tick past
        // the last. Two frames both at 500000 become 500000 and 500001.
        if (ticks <= lastTime) ticks = lastTime + 1;
        lastTime = ticks;

        int size = w * h * 4;
        Check(MFCreateMemoryBuffer(size, out var buffer), "buffer");
        try
        {
            Check(buffer.Lock(out var ptr, out _, out _), "lock");
            var d = frame.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                // When bitmap rows are packed exactly w*4 bytes apart, one copy moves the whole
                // frame. Otherwise each row is copied on its own, dropping the bitmap's row
                // padding.
                if (d.Stride == w * 4)
                    Native.CopyMemory(ptr, d.Scan0, (IntPtr)size);
                else
                    for (int y = 0; y < h; y++)
                        Native.CopyMemory(ptr + y * w * 4, d.Scan0 + y * d.Stride, (IntPtr)(w * 4));
            }
            finally { frame.UnlockBits(d); buffer.Unlock(); }
            // A new buffer's current length starts at zero, so it is set to the full frame size
            // after copying.
            Check(buffer.SetCurrentLength(size), "length");

            Check(MFCreateSample(out var sample), "sample");
            try
            {
                Check(sample.AddBuffer(buffer), "add buffer");
                Check(sample.SetSampleTime(ticks), "time");
                // Every sample claims one nominal frame period, for example 333,333 ticks at 30
                // fps, whatever the real gap to the next frame.
                Check(sample.SetSampleDuration(10_000_000L / fps), "duration");
                Check(writer.WriteSample(stream, sample), "write");
            }
            finally { Marshal.ReleaseComObject(sample); }
        }
        finally { Marshal.ReleaseComObject(buffer); }
    }

    /// <summary>
    /// DoFinalize completes the MP4 file. Call it once, after the last Add and before Dispose.
    /// </summary>
    public void Finish(TimeSpan end) => Check(writer.DoFinalize(), "finalize");

    public void Dispose()
    {
        // The writer is released before Media Foundation shuts down, and the started flag stops a
        // second shutdown.
        if (writer != null) Marshal.ReleaseComObject(writer);
        if (started) { MFShutdown(); started = false; }
    }
}
