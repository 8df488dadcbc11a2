/*
 * Runs a process inside a Windows pseudoconsole and hands out the two ends of its pipes as
 * streams. Start creates two pipes, gives the console their far ends, and attaches the console to
 * the new process through a one-entry attribute list. The constructor registers a thread-pool wait
 * that reads the exit code and releases the process handle. Dispose must run in a fixed order:
 * terminate the process, close input, close the console, then close output, because closing the
 * console waits until its output has been read.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace MRemoteWin.Core;

/// <summary>
/// A process behind a Windows pseudoconsole (ConPTY): what is written to <see cref="Input"/> is
/// typed into it, its screen output arrives as VT text on <see cref="Output"/>. Windows only.
/// </summary>
public sealed class PseudoConsole : IDisposable
{
    /// <summary>
    /// The pseudoconsole handle, used by Resize and closed only in Dispose.
    /// </summary>
    private readonly IntPtr _console;
    /// <summary>
    /// Owned here, but the exit callback disposes it once the exit code is read, so a later Dispose
    /// can find it already closed.
    /// </summary>
    private readonly SafeProcessHandle _process;
    /// <summary>
    /// Becomes 1 on the first Dispose and never changes back; Resize checks it before touching the
    /// console.
    /// </summary>
    private int _disposed;

    private PseudoConsole(IntPtr console, SafeProcessHandle process, Stream input, Stream output)
    {
        _console = console;
        _process = process;
        Input = input;
        Output = output;
        // Continuations run asynchronously, so code awaiting Exited does not run on the
        // thread-pool wait's callback thread.
        var exited = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The event borrows the process handle without owning it. Disposing the event therefore
        // leaves the handle open, and the SafeProcessHandle alone closes it.
        var wait = new ManualResetEvent(false) { SafeWaitHandle = new SafeWaitHandle(process.DangerousGetHandle(), ownsHandle: false) };
        ThreadPool.RegisterWaitForSingleObject(wait, (_, _) =>
        {
            GetExitCodeProcess(_process, out var code);
            wait.Dispose();
            // The handle lives until the exit is read, so the wait never sees it closed.
            _process.Dispose();
            // The unsigned exit code is cast to int, so values above int.MaxValue wrap negative;
            // for example, 4294967295 becomes -1.
            exited.TrySetResult((int)code);
        }, null, Timeout.Infinite, executeOnlyOnce: true);
        Exited = exited.Task;
    }

    /// <summary>Keystrokes for the console (UTF-8).</summary>
    public Stream Input { get; }

    /// <summary>The console's output (UTF-8 VT sequences); ends when the console closes.</summary>
    public Stream Output { get; }

    /// <summary>Completes with the process's exit code.</summary>
    public Task<int> Exited { get; }

    /// <summary>
    /// Starts <paramref name="commandLine"/> with <paramref name="environmentBlock"/> in a new
    /// pseudoconsole of the given size. Throws <see cref="Win32Exception"/> when Windows refuses.
    /// </summary>
    public static PseudoConsole Start(string commandLine, string environmentBlock, short cols, short rows)
    {
        IntPtr inputRead = IntPtr.Zero, inputWrite = IntPtr.Zero, outputRead = IntPtr.Zero, outputWrite = IntPtr.Zero;
        IntPtr attributes = IntPtr.Zero, command = IntPtr.Zero, environment = IntPtr.Zero;
        try
        {
            // A null attributes pointer makes the pipe handles non-inheritable. The child reaches
            // the pipes only through the console.
            if (!CreatePipe(out inputRead, out inputWrite, IntPtr.Zero, 0)
                || !CreatePipe(out outputRead, out outputWrite, IntPtr.Zero, 0))
                throw new Win32Exception();
            // CreatePseudoConsole returns a status code rather than setting the last error; any
            // nonzero value is treated as failure and passed on as the exception's code.
            var result = CreatePseudoConsole(new Coord { X = cols, Y = rows }, inputRead, outputWrite, 0, out var console);
            if (result != 0) throw new Win32Exception(result);

            var size = IntPtr.Zero;
            // This first call only reports the byte size the list needs in size. Its false return
            // is expected and ignored.
            InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
            attributes = Marshal.AllocHGlobal(size);
            if (!InitializeProcThreadAttributeList(attributes, 1, 0, ref size)
                || !UpdateProcThreadAttribute(attributes, 0, PseudoConsoleAttribute, console, IntPtr.Size, IntPtr.Zero, IntPtr.Zero))
            {
                var error = new Win32Exception();
                // The console is not yet owned by any object, so it is closed here before
                // throwing. The pipes are closed by the finally block.
                ClosePseudoConsole(console);
                throw error;
            }

            // No standard handles of ours: the child's belong to the console.
            var startup = new StartupInfoEx { Cb = Marshal.SizeOf<StartupInfoEx>(), Flags = UseStdHandles, AttributeList = attributes };
            // Kept in writable unmanaged memory because CreateProcessW may write into its
            // command-line buffer.
            command = Marshal.StringToHGlobalUni(commandLine);
            // The UTF-16 copy gets one terminating null, so environmentBlock must already end in a
            // null character for the block to end in two.
            environment = Marshal.StringToHGlobalUni(environmentBlock);
            // A null application name makes Windows take the program from the command line.
            // Handles are not inherited, and UnicodeEnvironment matches the UTF-16 block.
            if (!CreateProcessW(IntPtr.Zero, command, IntPtr.Zero, IntPtr.Zero, false,
                    ExtendedStartupInfoPresent | UnicodeEnvironment, environment, IntPtr.Zero, ref startup, out var info))
            {
                var error = new Win32Exception();
                ClosePseudoConsole(console);
                throw error;
            }
            // Only the process handle is kept, so the thread handle is closed at once.
            CloseHandle(info.Thread);
            // The pipe ends pass into the streams' ownership. A buffer size of 1 turns off
            // FileStream buffering, so each write to Input reaches the console immediately.
            return new PseudoConsole(console, new SafeProcessHandle(info.Process, true),
                new FileStream(new SafeFileHandle(inputWrite, true), FileAccess.Write, 1),
                new FileStream(new SafeFileHandle(outputRead, true), FileAccess.Read, 1));
        }
        catch
        {
            // These run only on failure. Ends that were never created are still zero, and closing
            // them simply fails.
            CloseHandle(inputWrite);
            CloseHandle(outputRead);
            throw;
        }
        finally
        {
            // The console holds its own copies of these ends.
            CloseHandle(inputRead);
            CloseHandle(outputWrite);
            // The attribute list is freed whether or not the process started.
            if (attributes != IntPtr.Zero) { DeleteProcThreadAttributeList(attributes); Marshal.FreeHGlobal(attributes); }
            Marshal.FreeHGlobal(command);
            Marshal.FreeHGlobal(environment);
        }
    }

    public void Resize(short cols, short rows)
    {
        // After Dispose the console handle is closed, so resizing is skipped.
        if (Volatile.Read(ref _disposed) == 0) ResizePseudoConsole(_console, new Coord { X = cols, Y = rows });
    }

    /// <summary>Ends the process and closes the console; the output stream ends after it.</summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Uses exit code 1. If the process already exited, the callback has disposed the handle,
        // and the SafeHandle throws ObjectDisposedException.
        try { TerminateProcess(_process, 1); }
        catch (ObjectDisposedException) { } // it had already exited
        // Input is closed before the console so nothing more is typed into it.
        Input.Dispose();
        // Closing waits for the output to be read, which the reader does until the end.
        ClosePseudoConsole(_console);
        // Disposed last; a reader still looping on Output sees the stream end.
        Output.Dispose();
    }

    /// <summary>
    /// The attribute key that makes UpdateProcThreadAttribute attach the console handle to the new
    /// process.
    /// </summary>
    private static readonly IntPtr PseudoConsoleAttribute = 0x00020016;
    /// <summary>
    /// Set with all three standard handles left zero, so the child gets none of this process's
    /// handles.
    /// </summary>
    private const int UseStdHandles = 0x00000100;
    private const uint ExtendedStartupInfoPresent = 0x00080000;
    private const uint UnicodeEnvironment = 0x00000400;

    [StructLayout(LayoutKind.Sequential)]
    private struct Coord { public short X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct StartupInfoEx
    {
        /// <summary>
        /// Set to the size of the whole extended structure, which tells Windows that AttributeList
        /// is present.
        /// </summary>
        public int Cb;
        public IntPtr Reserved, Desktop, Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2Size;
        public IntPtr Reserved2, StdInput, StdOutput, StdError;
        public IntPtr AttributeList;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessInformation { public IntPtr Process, Thread; public int ProcessId, ThreadId; }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreatePipe(out IntPtr read, out IntPtr write, IntPtr attributes, int size);

    [DllImport("kernel32.dll")]
    private static extern int CreatePseudoConsole(Coord size, IntPtr input, IntPtr output, uint flags, out IntPtr console);

    [DllImport("kernel32.dll")]
    private static extern int ResizePseudoConsole(IntPtr console, Coord size);

    [DllImport("kernel32.dll")]
    private static extern void ClosePseudoConsole(IntPtr console);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attribute, IntPtr value,
        nint size, IntPtr previous, IntPtr returnSize);

    [DllImport("kernel32.dll")]
    private static extern void DeleteProcThreadAttributeList(IntPtr list);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CreateProcessW(IntPtr application, IntPtr commandLine, IntPtr processAttributes,
        IntPtr threadAttributes, bool inheritHandles, uint flags, IntPtr environment, IntPtr directory,
        ref StartupInfoEx startup, out ProcessInformation info);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetExitCodeProcess(SafeProcessHandle process, out uint code);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool TerminateProcess(SafeProcessHandle process, uint code);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);
}
