using System;

namespace ZaldeVia
{
    /// <summary>
    /// What went wrong in one connectivity check. Single bits, because a public failure combines
    /// the failing protocol with Timeout and a capture failure names the protocol it concerns.
    /// Never persisted: ConnectivityProbeResult.DiagnosticCode is what gets stored.
    /// </summary>
    [Flags]
    internal enum ConnectivityProbeFailure
    {
        None = 0,
        Tcp = 1,
        Udp = 2,
        Timeout = 4,
        Capture = 8,
        LocalState = 16,
        ProbeUnavailable = 32
    }

    /// <summary>
    /// The local state of a layered routing session, from the session's own objects rather than
    /// from any outside probe. Only compared by name; ConnectivityProbeResult.LocalCode maps each
    /// value to its diagnostic code.
    /// </summary>
    internal enum RoutingLocalHealth
    {
        Healthy,
        Disposed,
        StateUnavailable,
        Route,
        EngineStopped,
        EngineBlocked,
        PolicyFault,
        Suspended,
        Dns
    }

    /// <summary>
    /// A local safety failure of the routing service (route, engine, policy or DNS state). It
    /// carries only a structured code, never an address, so the message can be shown and logged.
    /// </summary>
    internal sealed class RoutingSafetyException : InvalidOperationException
    {
        internal readonly string Code;

        internal RoutingSafetyException(string code)
            : base("本地线路安全状态发生变化，游戏流量已保护暂停（" + RoutingHealthController.SafeCode(code) + "）。")
        {
            Code = RoutingHealthController.SafeCode(code);
        }
    }

    /// <summary>
    /// Health state machine of the routing service. Public probe failures only warn and recheck;
    /// a local safety failure suspends game traffic, and recovery is retried with a backoff that
    /// never gives up. All times are readings of a monotonic clock, so wall-clock changes cannot
    /// move any deadline; wall-clock time is used only to report the retry deadline.
    /// </summary>
    internal sealed class RoutingHealthController
    {
        private static readonly TimeSpan ProbeInterval = TimeSpan.FromSeconds(60);
        private static readonly TimeSpan ProbeRetry = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan PersistentProbeRetry = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan FirstRecoveryDelay = TimeSpan.FromSeconds(3);
        // From this many consecutive failures on, the warning counts as persistent: rechecks slow
        // down so that a dead public target does not cause a probe storm.
        private const int PersistentFailures = 3;

        private TimeSpan probeDue;
        private TimeSpan recoveryDue;
        private bool recoveryFailed;

        internal bool IsSuspended { get; private set; }
        internal bool RecoveryInProgress { get; private set; }
        internal string HealthCode { get; private set; }
        internal int ProbeFailures { get; private set; }
        internal int RecoveryAttempts { get; private set; }

        internal RoutingHealthController(TimeSpan now)
        {
            HealthCode = "ok";
            probeDue = now + ProbeInterval;
        }

        internal bool ProbeDue(TimeSpan now)
        {
            return !IsSuspended && now >= probeDue;
        }

        internal bool RecoveryDue(TimeSpan now)
        {
            return IsSuspended && !RecoveryInProgress && now >= recoveryDue;
        }

        /// <summary>
        /// A failed public check is only a warning: the game route stays as it is and the check is
        /// repeated sooner.
        /// </summary>
        internal void ProbeFailed(TimeSpan now, string code)
        {
            RejectWhileSuspended();
            ProbeFailures++;
            HealthCode = SafeCode(code);
            probeDue = now + (ProbeFailures >= PersistentFailures ? PersistentProbeRetry : ProbeRetry);
        }

        internal void ProbeSucceeded(TimeSpan now)
        {
            RejectWhileSuspended();
            ProbeFailures = 0;
            HealthCode = "ok";
            probeDue = now + ProbeInterval;
        }

        /// <summary>
        /// Returns true only when this call enters suspension. While already suspended, the first
        /// incident's code and retry deadline are kept, so polling the blocked session cannot
        /// postpone recovery or hide the original reason.
        /// </summary>
        internal bool Suspend(TimeSpan now, string code)
        {
            if (IsSuspended) return false;
            IsSuspended = true;
            recoveryFailed = false;
            RecoveryAttempts = 0;
            HealthCode = SafeCode(code);
            recoveryDue = now + FirstRecoveryDelay;
            return true;
        }

        internal void BeginRecovery(TimeSpan now)
        {
            if (!IsSuspended) throw new InvalidOperationException("游戏分流没有暂停，无需恢复。");
            if (RecoveryInProgress) throw new InvalidOperationException("线路恢复验证正在进行。");
            if (now < recoveryDue) throw new InvalidOperationException("线路恢复验证尚未到时间。");
            RecoveryInProgress = true;
            RecoveryAttempts++;
        }

        /// <summary>
        /// The backoff counts from the completion of the failed attempt: 8 s, 20 s, then 60 s for
        /// as long as the outage lasts.
        /// </summary>
        internal void RecoveryFailed(TimeSpan now, string code)
        {
            if (!RecoveryInProgress) throw new InvalidOperationException("没有正在进行的线路恢复验证。");
            RecoveryInProgress = false;
            recoveryFailed = true;
            HealthCode = SafeCode(code);
            int seconds = RecoveryAttempts == 1 ? 8 : RecoveryAttempts == 2 ? 20 : 60;
            recoveryDue = now + TimeSpan.FromSeconds(seconds);
        }

        internal void RecoverySucceeded(TimeSpan now)
        {
            if (!RecoveryInProgress) throw new InvalidOperationException("没有正在进行的线路恢复验证。");
            IsSuspended = false;
            RecoveryInProgress = false;
            recoveryFailed = false;
            RecoveryAttempts = 0;
            ProbeFailures = 0;
            HealthCode = "ok";
            probeDue = now + ProbeInterval;
        }

        internal string Message(TimeSpan now)
        {
            if (IsSuspended)
            {
                if (RecoveryInProgress)
                    return "游戏流量已暂停，正在验证线路恢复（第 " + RecoveryAttempts + " 次）。";
                if (recoveryFailed)
                    return "恢复验证未通过（" + HealthCode + "），游戏流量保持暂停，" + RecoveryWaitSeconds(now) + " 秒后重试。";
                return "本地线路安全状态发生变化（" + HealthCode + "），游戏流量已暂停，" + RecoveryWaitSeconds(now) + " 秒后验证恢复。";
            }
            if (ProbeFailures == 0) return "游戏分流正常。";
            if (ProbeFailures >= PersistentFailures)
                return "线路探测持续异常（" + HealthCode + "），游戏连接保持，稍后继续复测。";
            return "线路探测暂未通过（" + HealthCode + "），游戏连接保持，正在复测。";
        }

        /// <summary>
        /// The waiting deadline as UTC ticks for the status file, or 0 when no wait is pending
        /// (healthy, or an attempt in flight).
        /// </summary>
        internal long RecoveryAfterUtc(TimeSpan now, DateTime utcNow)
        {
            if (!IsSuspended || RecoveryInProgress) return 0;
            TimeSpan remaining = recoveryDue - now;
            if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
            return utcNow.Ticks + remaining.Ticks;
        }

        internal int RecoveryWaitSeconds(TimeSpan now)
        {
            if (!IsSuspended || RecoveryInProgress) return 0;
            TimeSpan remaining = recoveryDue - now;
            return remaining <= TimeSpan.Zero ? 0 : (int)Math.Ceiling(remaining.TotalSeconds);
        }

        /// <summary>
        /// Diagnostic codes end up in the status file and the window, so only short structured
        /// codes (lower-case letters, '-' and '+') pass; anything that could carry an address, a
        /// secret or a line break becomes "probe-unknown".
        /// </summary>
        internal static string SafeCode(string code)
        {
            if (string.IsNullOrEmpty(code) || code.Length > 96) return "probe-unknown";
            foreach (char c in code)
            {
                if ((c < 'a' || c > 'z') && c != '-' && c != '+') return "probe-unknown";
            }
            return code;
        }

        private void RejectWhileSuspended()
        {
            // A late public probe result must not clear or overwrite a local safety incident.
            if (IsSuspended) throw new InvalidOperationException("游戏分流已暂停，探测结果不再适用。");
        }
    }

    /// <summary>
    /// How the window presents the routing service's status. A public probe warning keeps the
    /// session ready and launchable; only a suspended or failed phase counts as paused.
    /// </summary>
    internal static class RoutingStatusPresentation
    {
        internal static bool IsProbeWarning(RoutingSessionStatus status)
        {
            return status != null && status.Phase == "ready" && status.ProbeFailures > 0;
        }

        internal static bool IsPaused(RoutingSessionStatus status)
        {
            return status != null && (status.Phase == "suspended" || status.Phase == "failed");
        }

        internal static string StateText(RoutingSessionStatus status)
        {
            if (IsProbeWarning(status)) return "探测待确认";
            if (IsPaused(status)) return "游戏已暂停";
            return null;
        }

        internal static bool CanLaunch(RoutingSessionStatus status)
        {
            return status != null && status.Phase == "ready";
        }

        /// <summary>
        /// The service message is shown only while it describes a current warning or pause, so a
        /// recovered or restarting session never keeps an old diagnostic on screen.
        /// </summary>
        internal static string Notice(RoutingSessionStatus status)
        {
            if (IsProbeWarning(status) || IsPaused(status)) return status.Message ?? "";
            return "";
        }

        internal static bool NeedsRuntimeUpdate(RoutingSessionStatus status)
        {
            return !RoutingRuntimeVersion.IsCurrent(status == null ? null : status.BackendVersion);
        }
    }
}
