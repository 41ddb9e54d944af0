using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ZaldeVia
{
    /// <summary>
    /// A Windows job object whose processes die when its last handle closes. The legacy engine is
    /// put in an unnamed one so that it never outlives the window; the launch group uses a named one
    /// for the games, so that they never outlive the routing that carries them.
    /// </summary>
    internal sealed class EngineProcessJob : IDisposable
    {
        private const int JobObjectBasicAccountingInformation = 1;
        private const int JobObjectExtendedLimitInformation = 9;
        private const uint JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE = 0x2000;
        private const int ERROR_ALREADY_EXISTS = 183;

        [StructLayout(LayoutKind.Sequential)]
        private struct JOBOBJECT_BASIC_LIMIT_INFORMATION
        {
            public long PerProcessUserTimeLimit;
            public long PerJobUserTimeLimit;
            public uint LimitFlags;
            public UIntPtr MinimumWorkingSetSize;
            public UIntPtr MaximumWorkingSetSize;
            public uint ActiveProcessLimit;
            public UIntPtr Affinity;
            public uint PriorityClass;
            public uint SchedulingClass;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct IO_COUNTERS
        {
            public ulong ReadOperationCount;
            public ulong WriteOperationCount;
            public ulong OtherOperationCount;
            public ulong ReadTransferCount;
            public ulong WriteTransferCount;
            public ulong OtherTransferCount;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct JOBOBJECT_EXTENDED_LIMIT_INFORMATION
        {
            public JOBOBJECT_BASIC_LIMIT_INFORMATION BasicLimitInformation;
            public IO_COUNTERS IoInfo;
            public UIntPtr ProcessMemoryLimit;
            public UIntPtr JobMemoryLimit;
            public UIntPtr PeakProcessMemoryUsed;
            public UIntPtr PeakJobMemoryUsed;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct JOBOBJECT_BASIC_ACCOUNTING_INFORMATION
        {
            public long TotalUserTime;
            public long TotalKernelTime;
            public long ThisPeriodTotalUserTime;
            public long ThisPeriodTotalKernelTime;
            public uint TotalPageFaultCount;
            public uint TotalProcesses;
            public uint ActiveProcesses;
            public uint TotalTerminatedProcesses;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateJobObjectW(IntPtr attributes, string name);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetInformationJobObject(IntPtr job, int informationClass,
            ref JOBOBJECT_EXTENDED_LIMIT_INFORMATION information, int length);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool QueryInformationJobObject(IntPtr job, int informationClass,
            out JOBOBJECT_BASIC_ACCOUNTING_INFORMATION information, int length, IntPtr returnLength);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool IsProcessInJob(IntPtr process, IntPtr job, out bool result);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool TerminateJobObject(IntPtr job, uint exitCode);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        private IntPtr handle;

        internal EngineProcessJob() : this(null) { }

        /// <summary>
        /// A name puts the job in the object namespace, where the routing service opens it. An
        /// existing job under a fresh random name can only be a planted one, so it is refused
        /// instead of joined.
        /// </summary>
        internal EngineProcessJob(string name)
        {
            handle = CreateJobObjectW(IntPtr.Zero, name);
            int lastError = Marshal.GetLastWin32Error();
            if (handle == IntPtr.Zero) throw new Win32Exception(lastError);
            try
            {
                if (name != null && lastError == ERROR_ALREADY_EXISTS)
                    throw new InvalidOperationException("游戏分流作业已被其他程序占用，请重新连接线路。");
                var limits = new JOBOBJECT_EXTENDED_LIMIT_INFORMATION();
                limits.BasicLimitInformation.LimitFlags = JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE;
                if (!SetInformationJobObject(handle, JobObjectExtendedLimitInformation, ref limits,
                    Marshal.SizeOf(typeof(JOBOBJECT_EXTENDED_LIMIT_INFORMATION))))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            catch { Dispose(); throw; }
        }

        internal void Assign(Process process)
        {
            Assign(process.Handle);
        }

        internal void Assign(IntPtr process)
        {
            if (!AssignProcessToJobObject(Handle, process)) throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        /// <summary>Counts the processes still in the job, children included.</summary>
        internal int ActiveProcesses
        {
            get
            {
                JOBOBJECT_BASIC_ACCOUNTING_INFORMATION accounting;
                if (!QueryInformationJobObject(Handle, JobObjectBasicAccountingInformation, out accounting,
                    Marshal.SizeOf(typeof(JOBOBJECT_BASIC_ACCOUNTING_INFORMATION)), IntPtr.Zero))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                return (int)accounting.ActiveProcesses;
            }
        }

        internal bool Contains(Process process)
        {
            bool result;
            if (!IsProcessInJob(process.Handle, Handle, out result)) throw new Win32Exception(Marshal.GetLastWin32Error());
            return result;
        }

        internal void Terminate(uint exitCode)
        {
            if (!TerminateJobObject(Handle, exitCode)) throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        private IntPtr Handle
        {
            get
            {
                IntPtr current = handle;
                if (current == IntPtr.Zero) throw new ObjectDisposedException("EngineProcessJob");
                return current;
            }
        }

        /// <summary>
        /// Closing the last handle kills whatever is still in the job; a second call finds no
        /// handle and does nothing.
        /// </summary>
        public void Dispose()
        {
            IntPtr current = Interlocked.Exchange(ref handle, IntPtr.Zero);
            if (current != IntPtr.Zero) CloseHandle(current);
        }
    }

    /// <summary>
    /// The game side of one game-mode session: a named kill-on-close job that the routing service
    /// binds by name (RoutingSessionRequest.ApplicationJob), and the games launched into it. A game
    /// starts suspended and runs only once it is in the job, so every child it creates inherits the
    /// job and therefore the routing.
    /// </summary>
    internal sealed class ApplicationLaunchGroup : IDisposable
    {
        internal const string JobPrefix = "Global\\ZaldeVia.Game.";
        private const uint CREATE_SUSPENDED = 0x00000004;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcessW(string applicationName, StringBuilder commandLine,
            IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags,
            IntPtr environment, string currentDirectory, ref STARTUPINFO startupInfo,
            out PROCESS_INFORMATION processInformation);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern int ResumeThread(IntPtr thread);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool TerminateProcess(IntPtr process, uint exitCode);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        private readonly object gate = new object();
        private readonly Func<RoutingSessionStatus> status;
        private readonly EngineProcessJob job;
        private readonly List<ApplicationLaunchedProcess> launched = new List<ApplicationLaunchedProcess>();

        internal readonly string JobName;

        /// <summary>
        /// Creates the job under a fresh name before the session starts, because the service opens
        /// it by that name. status reads the current session's status; Launch is refused unless it
        /// shows the service ready and bound to this very job.
        /// </summary>
        internal ApplicationLaunchGroup(Func<RoutingSessionStatus> status)
        {
            if (status == null) throw new ArgumentNullException("status");
            this.status = status;
            JobName = NewJobName();
            job = new EngineProcessJob(JobName);
        }

        /// <summary>The only form RoutingServiceSession.ValidateApplicationJob accepts.</summary>
        internal static string NewJobName()
        {
            return JobPrefix + Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// A game may start only while the service is ready with a fresh heartbeat and reports this
        /// group's job as bound: a session bound to another job, or to none, would not carry the
        /// game's children.
        /// </summary>
        internal static bool LaunchReady(RoutingSessionStatus current, string jobName, DateTime utcNow)
        {
            return current != null && RoutingServiceSession.LaunchReady(current, utcNow) &&
                string.Equals(current.ApplicationJob, jobName, StringComparison.Ordinal);
        }

        /// <summary>Starts exe inside the job and returns its process id.</summary>
        internal int Launch(string exe)
        {
            return Launch(exe, null);
        }

        internal int Launch(string exe, string arguments)
        {
            lock (gate)
            {
                if (!LaunchReady(status(), JobName, DateTime.UtcNow))
                    throw new InvalidOperationException("游戏分流尚未就绪或已暂停，请等待线路恢复后再启动游戏。");
                var startup = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFO)) };
                var commandLine = new StringBuilder(Core.Quote(exe) + (string.IsNullOrEmpty(arguments) ? "" : " " + arguments));
                PROCESS_INFORMATION created;
                // Games look for their data beside the executable, so that is the working directory.
                if (!CreateProcessW(exe, commandLine, IntPtr.Zero, IntPtr.Zero, false, CREATE_SUSPENDED,
                    IntPtr.Zero, Path.GetDirectoryName(exe), ref startup, out created))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                try
                {
                    try
                    {
                        job.Assign(created.hProcess);
                        if (ResumeThread(created.hThread) == -1) throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                    catch
                    {
                        // A game that could not join the job must not run unrouted.
                        TerminateProcess(created.hProcess, 1);
                        throw;
                    }
                    // The process handle is still open here, so the id cannot have been reused yet.
                    using (var process = Process.GetProcessById(created.dwProcessId))
                        launched.Add(new ApplicationLaunchedProcess(created.dwProcessId, process.StartTime.ToUniversalTime()));
                    return created.dwProcessId;
                }
                finally
                {
                    CloseHandle(created.hThread);
                    CloseHandle(created.hProcess);
                }
            }
        }

        /// <summary>True while any process launched here, or any child of one, is still running.</summary>
        internal bool HasLiveProcesses
        {
            get { lock (gate) return job.ActiveProcesses > 0; }
        }

        /// <summary>Whether process runs inside this group's job (a launched game or its child).</summary>
        internal bool Contains(Process process)
        {
            lock (gate) return job.Contains(process);
        }

        internal ApplicationLaunchedProcess[] Launched
        {
            get { lock (gate) return launched.ToArray(); }
        }

        /// <summary>
        /// A process id alone may since belong to another program, so the start time must match
        /// too; an id no longer in use, or one that cannot be read, counts as not running.
        /// </summary>
        internal static bool IsRunning(ApplicationLaunchedProcess launchedProcess)
        {
            try
            {
                using (var process = Process.GetProcessById(launchedProcess.ProcessId))
                    return !process.HasExited && IsSameProcess(launchedProcess, process);
            }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
            catch (Win32Exception) { return false; }
        }

        internal static bool IsSameProcess(ApplicationLaunchedProcess launchedProcess, Process process)
        {
            return process.Id == launchedProcess.ProcessId &&
                process.StartTime.ToUniversalTime() == launchedProcess.StartTimeUtc;
        }

        /// <summary>
        /// Ends every game in the group, children included, so that none keeps running after its
        /// routing is gone.
        /// </summary>
        internal void Stop()
        {
            lock (gate) job.Terminate(1);
        }

        /// <summary>
        /// Closes this side of the job. Games die with the last handle, which the service may still
        /// hold while it runs; Stop ends them at once.
        /// </summary>
        public void Dispose()
        {
            job.Dispose();
        }
    }
}
