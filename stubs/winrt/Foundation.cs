/*
 * Stand-in for Windows' WinRT API (Windows.winmd), which Linux lacks: Windows.Foundation's async
 * operation, its status and Rect, and Windows.Storage.Streams' DataWriter and IBuffer. Only the
 * members the app calls. An operation runs its work on a thread and ends Completed, or Error when
 * the work throws, so the caller's own polling and error paths run as on Windows.
 */
using System;
using System.IO;
using System.Threading;

namespace Windows.Foundation
{
    /// <summary>The state of an asynchronous operation.</summary>
    public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }

    /// <summary>An asynchronous operation that ends with a result.</summary>
    public interface IAsyncOperation<TResult>
    {
        AsyncStatus Status { get; }
        TResult GetResults();
    }

    /// <summary>A rectangle in doubles, as WinRT returns them.</summary>
    public struct Rect
    {
        public double X, Y, Width, Height;
        public Rect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; }
    }

    /// <summary>Runs work on a thread and records its result or failure.</summary>
    internal sealed class Operation<TResult> : IAsyncOperation<TResult>
    {
        TResult result;
        Exception error;
        volatile AsyncStatus status = AsyncStatus.Started;

        public Operation(Func<TResult> work)
        {
            var t = new Thread(() =>
            {
                try { result = work(); status = AsyncStatus.Completed; }
                catch (Exception ex) { error = ex; status = AsyncStatus.Error; }
            }) { IsBackground = true };
            t.Start();
        }

        public AsyncStatus Status { get { return status; } }

        public TResult GetResults()
        {
            if (status == AsyncStatus.Error) throw new InvalidOperationException(error.Message, error);
            if (status != AsyncStatus.Completed) throw new InvalidOperationException("The operation has not completed.");
            return result;
        }
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>A block of bytes.</summary>
    public interface IBuffer
    {
        uint Length { get; }
    }

    /// <summary>A buffer over a byte array.</summary>
    internal sealed class ByteBuffer : IBuffer
    {
        public readonly byte[] Bytes;
        public ByteBuffer(byte[] bytes) { Bytes = bytes; }
        public uint Length { get { return (uint)Bytes.Length; } }
    }

    /// <summary>Collects bytes and hands them over as a buffer.</summary>
    public sealed class DataWriter
    {
        readonly MemoryStream data = new MemoryStream();

        public void WriteBytes(byte[] value) { data.Write(value, 0, value.Length); }

        public IBuffer DetachBuffer()
        {
            var buffer = new ByteBuffer(data.ToArray());
            data.SetLength(0);
            return buffer;
        }
    }
}

namespace Windows.Foundation
{
    /// <summary>Runs a Debian tool and returns what it printed; a failing exit throws.</summary>
    internal static class Tool
    {
        public static string Run(string file, string args)
        {
            var psi = new System.Diagnostics.ProcessStartInfo(file, args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
            };
            using (var p = System.Diagnostics.Process.Start(psi))
            {
                var err = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException(file + " failed: " + err.Result.Trim());
                return output;
            }
        }
    }
}
