/*
 * Runs a Node plugin host inside a named Windows job object so that the host and every process it
 * starts can be torn down together. Main checks the job name from the environment, then either
 * supervises the host or, with --cleanup, empties an existing job of that name. The host gets
 * start and stop over its stdin, and a line or end of input on this program's own stdin triggers
 * the stop. Exit codes are 10 for a clean stop, 11 otherwise, and 1 for bad input or failure.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

public static class ZalteFen
{
    [DllImport("kernel32", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern SafeFileHandle CreateJobObject(IntPtr security, string name);
    [DllImport("kernel32", SetLastError=true, CharSet=CharSet.Unicode)]
    static extern SafeFileHandle OpenJobObject(uint access, bool inherit, string name);
    [DllImport("kernel32", SetLastError=true)]
    static extern bool SetInformationJobObject(SafeFileHandle job, int info, ref ExtendedLimits limits, int size);
    [DllImport("kernel32", SetLastError=true)]
    static extern bool QueryInformationJobObject(SafeFileHandle job, int info,
        out Accounting accounting, int size, IntPtr length);
    [DllImport("kernel32", SetLastError=true)]
    static extern bool AssignProcessToJobObject(SafeFileHandle job, IntPtr process);
    [DllImport("kernel32", SetLastError=true)]
    static extern bool TerminateJobObject(SafeFileHandle job, uint code);

    static int Main(string[] args)
    {
        try
        {
            string name = Env("JOB");
            Guid nonce;
            // The name must be the fixed prefix plus a hyphenated GUID in D form; anything else
            // exits with 1 before any job is touched.
            if (name == null || !name.StartsWith("Local\\GalrinorPlugin-", StringComparison.Ordinal) ||
                !Guid.TryParseExact(name.Substring("Local\\GalrinorPlugin-".Length), "D", out nonce))
                return 1;
            // Cleanup returns 11 whether or not a job existed; only a failure while draining
            // reaches the catch and yields 1.
            if (args.Length == 1 && args[0] == "--cleanup")
            {
                Recover(name);
                return 11;
            }
            if (args.Length != 0) return 1;
            // armed is flushed before the job is created, so it precedes every lifecycle line on
            // stdout.
            Console.WriteLine("armed");
            Console.Out.Flush();
            return Run() ? 10 : 11;
        }
        catch (Exception error)
        {
            WriteFailure(error);
            return 1;
        }
    }

    /// <summary>
    /// Writes each exception in the InnerException chain as its type, its native code if it is a
    /// Win32Exception, and its stack trace; output errors are swallowed because this already runs
    /// on the failure path.
    /// </summary>
    static void WriteFailure(Exception error)
    {
        try
        {
            Stream stream = Console.OpenStandardError();
            using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
            {
                for (Exception current = error; current != null; current = current.InnerException)
                {
                    writer.WriteLine(current.GetType().FullName);
                    Win32Exception win32 = current as Win32Exception;
                    if (win32 != null)
                        writer.WriteLine("Win32 error " +
                            win32.NativeErrorCode.ToString(CultureInfo.InvariantCulture));
                    writer.WriteLine(current.StackTrace);
                }
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }

    static void Check(bool ok)
    {
        // Must follow the P/Invoke directly so the last error still belongs to it; every import
        // sets SetLastError for this.
        if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    static string Env(string name) { return Environment.GetEnvironmentVariable("GALRINOR_DESKTOP_" + name); }

    static string Arg(string path)
    {
        // Quoting keeps a resolved path with spaces as one argument to node.
        return "\"" + Path.GetFullPath(path) + "\"";
    }

    static void Report(string checkpoint)
    {
        try
        {
            Console.Out.WriteLine("galrinor-lifecycle " + checkpoint);
            Console.Out.Flush();
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
    }


    static void Drain(SafeFileHandle job)
    {
        // Termination is asynchronous, so this polls basic accounting (class 1) every 30 ms and
        // returns only once ActiveProcesses reaches zero.
        Check(TerminateJobObject(job, 1));
        Accounting accounting;
        do
        {
            Check(QueryInformationJobObject(job, 1, out accounting,
                Marshal.SizeOf(typeof(Accounting)), IntPtr.Zero));
            if (accounting.ActiveProcesses != 0) Thread.Sleep(30);
        } while (accounting.ActiveProcesses != 0);
    }

    public static void Recover(string name)
    {
        // Requests terminate (0x0008) and query (0x0004) rights, the two Drain needs.
        using (SafeFileHandle job = OpenJobObject(0x0008 | 0x0004, false, name))
        {
            // Error 2 means no job of that name exists, so there is nothing to clean; any other
            // open failure throws.
            if (job.IsInvalid && Marshal.GetLastWin32Error() == 2) return;
            Check(!job.IsInvalid);
            Drain(job);
        }
    }

    public static bool Run()
    {
        // The code is reported on stdout, then rethrown so Main also writes it to stderr and exits
        // with 1.
        try { return RunCore(); }
        catch (Win32Exception error)
        {
            Report("win32-error " + error.NativeErrorCode.ToString(CultureInfo.InvariantCulture));
            throw;
        }
    }

    static bool RunCore()
    {
        Report("stage job-create");
        using (SafeFileHandle job = CreateJobObject(IntPtr.Zero, Env("JOB")))
        {
            Check(!job.IsInvalid);
            return RunInJob(job);
        }
    }

    static bool RunInJob(SafeFileHandle job)
    {
        using (ManualResetEvent stop = new ManualResetEvent(false))
        using (ManualResetEvent exited = new ManualResetEvent(false))
        using (Process process = new Process())
        {
            Report("stage job-configure");
            ExtendedLimits limits = new ExtendedLimits();
            // 0x2000 is kill-on-job-close, set through extended limits (class 9), so closing the
            // last job handle, even on a crash, ends the host tree.
            limits.Basic.Flags = 0x2000;
            Check(SetInformationJobObject(job, 9, ref limits,
                Marshal.SizeOf(typeof(ExtendedLimits))));
            Report("stage runtime-spawn");
            process.StartInfo = new ProcessStartInfo(Env("NODE"),
                Arg(Env("RUNNER")) + " " + Arg(Env("ACTIVATE")) + " " + Arg(Env("DEACTIVATE")));
            process.StartInfo.WorkingDirectory = Env("ROOT");
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            // The supervisor's own variables are removed from the environment the host inherits.
            string[] scoped = new string[]{"JOB", "NODE", "RUNNER", "ROOT", "ACTIVATE", "DEACTIVATE"};
            foreach (string item in scoped)
                process.StartInfo.EnvironmentVariables.Remove("GALRINOR_DESKTOP_" + item);
            if (!process.Start()) throw new InvalidOperationException("Could not start plugin host");
            // The finally block must kill the host directly if it never joined the job, since
            // Drain cannot reach it.
            bool assigned = false;
            try
            {
                Report("stage job-assign");
                Check(AssignProcessToJobObject(job, process.Handle));
                assigned = true;
                // ownsHandle false leaves closing the handle to the Process object; the handle
                // signals when the host exits.
                exited.SafeWaitHandle = new SafeWaitHandle(process.Handle, false);
                // Discarding both output streams keeps the host from blocking on full pipes.
                process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
                process.StandardError.BaseStream.CopyToAsync(Stream.Null);
// ReadLine returning a line or null at end of input both set stop; the thread is background so it
// cannot keep this process alive.
Thread watcher = new Thread(delegate () {
                    try { Console.In.ReadLine(); stop.Set(); }
                    catch (ObjectDisposedException) { }
                }); watcher.IsBackground = true; watcher.Start();
                process.StandardInput.AutoFlush = true;
                Report("stage send-start");
                process.StandardInput.WriteLine("start");
                Report("stage runtime-wait");
                // Index 0 means the host ended before any stop request, which counts as failure.
                int first = WaitHandle.WaitAny(new WaitHandle[]{exited, stop});
                if (first == 0)
                {
                    try
                    {
                        Report("runtime-exit " +
                            process.ExitCode.ToString(CultureInfo.InvariantCulture));
                    }
                    catch (InvalidOperationException) { }
                    catch (Win32Exception) { }
                    return false;
                }
                Report("stage runtime-stop");
                process.StandardInput.WriteLine("stop");
                // The host gets 3000 ms to exit with code 0; a timeout or other code returns false
                // and Drain kills what remains.
                return process.WaitForExit(3000) && process.ExitCode == 0;
            }
            finally
            {
                // Drain clears the host and its descendants from the job. An unassigned host is
                // killed and awaited even if Drain throws.
                try { Drain(job); }
                finally
                {
                    if (!assigned)
                    {
                        if (!process.HasExited) process.Kill();
                        process.WaitForExit();
                    }
                }
                if (assigned)
                    process.WaitForExit();
            }
        }
    }

    /// <summary>
    /// Field order must match the native basic accounting record; only ActiveProcesses is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Accounting
    {
        public long UserTime, KernelTime, PeriodUserTime, PeriodKernelTime;
        public uint PageFaults, TotalProcesses, ActiveProcesses, Terminated;
    }

    /// <summary>
    /// UIntPtr keeps the pointer-sized members correct in both 32- and 64-bit processes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct BasicLimits
    {
        public long ProcessTime, JobTime;
        public uint Flags;
        public UIntPtr MinWorkingSet, MaxWorkingSet;
        public uint ActiveLimit;
        public UIntPtr Affinity;
        public uint Priority, Scheduling;
    }

    /// <summary>
    /// The six ulong fields occupy the native I/O counters block; every field but Basic.Flags stays
    /// zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct ExtendedLimits
    {
        public BasicLimits Basic;
        public ulong ReadOps, WriteOps, OtherOps;
        public ulong ReadBytes, WriteBytes, OtherBytes;
        public UIntPtr ProcessMemory, JobMemory, PeakProcessMemory, PeakJobMemory;
    }
}
