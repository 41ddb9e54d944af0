/*
 * Turns the raw outcome of an external TCP/UDP check process into a classified result, and waits
 * for that process to finish. Evaluate combines the parsed wire result, the exit code, the timeout
 * flag, per-protocol capture evidence and local routing health into a ConnectivityProbeFailure
 * flag set plus a diagnostic code. Message turns that result into user-facing text, and
 * ConnectivityProbeException carries the result with that message. ConnectivityProbeWaiter polls
 * for process exit in short slices, running the cancellation check and the caller's local-safety
 * action around every slice.
 */
using System;
using System.Threading;

namespace ZaldeVia
{
    internal sealed class ConnectivityProbeResult
    {
        internal readonly ConnectivityProbeFailure FailureKind;
        internal readonly ProbeCheckStatus TcpStatus;
        internal readonly ProbeCheckStatus UdpStatus;
        internal readonly string LocalHealthCode;
        internal readonly string DiagnosticCode;

        internal bool IsSuccess { get { return FailureKind == ConnectivityProbeFailure.None; } }
        /// <summary>
        /// True when either the Capture or the LocalState bit is set; these are the two kinds whose
        /// messages report game traffic as paused.
        /// </summary>
        internal bool IsLocalCritical { get {
            return (FailureKind & (ConnectivityProbeFailure.Capture | ConnectivityProbeFailure.LocalState)) != 0; } }

        private ConnectivityProbeResult(ConnectivityProbeFailure kind,ProbeCheckStatus tcp,
            ProbeCheckStatus udp,string local,string diagnostic)
        { FailureKind=kind;TcpStatus=tcp;UdpStatus=udp;LocalHealthCode=local;DiagnosticCode=diagnostic; }

        /// <summary>
        /// Maps each local health state to a diagnostic token; Healthy yields the empty string, and
        /// any unlisted value yields "local-state-unavailable".
        /// </summary>
        internal static string LocalCode(RoutingLocalHealth local)
        {
            switch(local)
            {
            case RoutingLocalHealth.Healthy: return "";
            case RoutingLocalHealth.Disposed: return "local-disposed";
            case RoutingLocalHealth.Route: return "local-route";
            case RoutingLocalHealth.EngineStopped: return "local-engine-stopped";
            case RoutingLocalHealth.EngineBlocked: return "local-engine-blocked";
            case RoutingLocalHealth.PolicyFault: return "local-policy-ack";
            case RoutingLocalHealth.Suspended: return "local-suspended";
            case RoutingLocalHealth.Dns: return "local-dns-interface";
            default: return "local-state-unavailable";
            }
        }

        internal static ConnectivityProbeResult Evaluate(ProbeWireResult wire,int? exitCode,bool timedOut,
            bool tcpCaptured,bool udpCaptured,RoutingLocalHealth local)
        {
            // A missing wire result reports both checks as NotRun, so every returned result still
            // carries a status for each protocol.
            ProbeCheckStatus tcp=wire==null?ProbeCheckStatus.NotRun:wire.Tcp;
            ProbeCheckStatus udp=wire==null?ProbeCheckStatus.NotRun:wire.Udp;
            // Local health outranks everything else, even a timeout or bad wire data, and its code
            // fills both LocalHealthCode and DiagnosticCode.
            if(local!=RoutingLocalHealth.Healthy)
                return new ConnectivityProbeResult(ConnectivityProbeFailure.LocalState,tcp,udp,
                    LocalCode(local),LocalCode(local));
            if(timedOut)
                return new ConnectivityProbeResult(ConnectivityProbeFailure.Timeout,tcp,udp,"","probe-timeout");
            // The exit code must agree with the wire result's own verdict: 0 when it claims
            // success, 1 otherwise. For example, Success true with exit code 1, or no exit code at
            // all, gives probe-unavailable.
            if(wire==null||!exitCode.HasValue||exitCode.Value!=(wire.Success?0:1))
                return new ConnectivityProbeResult(ConnectivityProbeFailure.ProbeUnavailable,tcp,udp,"","probe-unavailable");
            // A check that reports Success but whose traffic was not captured locally counts as
            // bad evidence; a failed check never trips this.
            bool tcpEvidenceBad=tcp==ProbeCheckStatus.Success&&!tcpCaptured;
            bool udpEvidenceBad=udp==ProbeCheckStatus.Success&&!udpCaptured;
            ConnectivityProbeFailure captureKind=ConnectivityProbeFailure.Capture|
                (tcpEvidenceBad?ConnectivityProbeFailure.Tcp:0)|(udpEvidenceBad?ConnectivityProbeFailure.Udp:0);
            if(tcpEvidenceBad||udpEvidenceBad)
            {
                // Example: both bad gives Capture|Tcp|Udp with "capture-tcp-udp", and only UDP bad
                // gives Capture|Udp with "capture-udp".
                string code=tcpEvidenceBad
                    ?(udpEvidenceBad?"capture-tcp-udp":"capture-tcp")
                    :"capture-udp";
                return new ConnectivityProbeResult(captureKind,tcp,udp,"",code);
            }
            if(wire.Success) return new ConnectivityProbeResult(ConnectivityProbeFailure.None,tcp,udp,"","probe-ok");
            // Reached only when the wire reports failure. A NotRun or Unavailable check on either
            // side means the result cannot be judged, so it is classed as unavailable rather than
            // as a line failure.
            if(tcp==ProbeCheckStatus.NotRun||udp==ProbeCheckStatus.NotRun||
                tcp==ProbeCheckStatus.Unavailable||udp==ProbeCheckStatus.Unavailable)
                return new ConnectivityProbeResult(ConnectivityProbeFailure.ProbeUnavailable,tcp,udp,"","probe-unavailable");
            // Each protocol that did not succeed sets its bit, and a per-check Timeout adds the
            // Timeout bit on top.
            ConnectivityProbeFailure kind=(tcp!=ProbeCheckStatus.Success?ConnectivityProbeFailure.Tcp:0)|
                (udp!=ProbeCheckStatus.Success?ConnectivityProbeFailure.Udp:0);
            if(tcp==ProbeCheckStatus.Timeout||udp==ProbeCheckStatus.Timeout) kind|=ConnectivityProbeFailure.Timeout;
            // Example: with both failed the code is "probe-tcp-<token>+udp-<token>"; with TCP
            // passed and UDP failed it is "probe-udp-<token>". The tokens come from
            // ProbeWireResult.Token.
            string diagnostic="probe-"+(tcp!=ProbeCheckStatus.Success?"tcp-"+ProbeWireResult.Token(tcp):"");
            if(udp!=ProbeCheckStatus.Success)
                diagnostic+=(tcp!=ProbeCheckStatus.Success?"+":"")+"udp-"+ProbeWireResult.Token(udp);
            return new ConnectivityProbeResult(kind,tcp,udp,"",diagnostic);
        }

        /// <summary>
        /// Branches are tested in the order LocalState, Capture, ProbeUnavailable, then an exact
        /// Timeout. A Timeout combined with a Tcp or Udp bit is not equal to Timeout, so it falls
        /// through to the last message, which lists both statuses.
        /// </summary>
        internal string Message { get { if(IsSuccess) return "TCP/UDP 检查通过。";
            if((FailureKind&ConnectivityProbeFailure.LocalState)!=0) return "本地线路安全状态发生变化，游戏流量已保护暂停（"+DiagnosticCode+"）。";
            if((FailureKind&ConnectivityProbeFailure.Capture)!=0) return "探测流量缺少本机捕获证据，游戏流量已保护暂停（"+DiagnosticCode+"）。";
            if((FailureKind&ConnectivityProbeFailure.ProbeUnavailable)!=0) return "检查程序未提供有效结果；这不能单独证明线路中断（probe-unavailable）。";
            if(FailureKind==ConnectivityProbeFailure.Timeout) return "TCP/UDP 检查程序超时；游戏分流保持当前状态（probe-timeout）。";
            return "外部检查未通过（TCP="+ProbeWireResult.Token(TcpStatus)+"，UDP="+ProbeWireResult.Token(UdpStatus)+"）；游戏分流保持当前状态。"; } }
    }

    internal sealed class ConnectivityProbeException:InvalidOperationException
    {
        internal readonly ConnectivityProbeResult Result;
        internal ConnectivityProbeException(ConnectivityProbeResult result):base(result.Message) { Result=result; }
    }

    internal static class ConnectivityProbeWaiter
    {
        /// <summary>
        /// Each pass waits up to 200 ms for exit, with cancellation and localSafety run before and
        /// after the wait. It returns true once the process has exited and false once elapsed
        /// reaches 30000 ms. pulse fires when elapsed passes the next mark, and the mark then moves
        /// 1000 ms past the current elapsed, so it fires about once a second; a null pulse is
        /// skipped.
        /// </summary>
        internal static bool Wait(Func<int,bool> waitForExit,Func<bool> cancelled,Action localSafety,Action pulse,Func<long> elapsed)
        {
            long nextPulse=1000;
            while(true)
            {
                CheckCancelled(cancelled);
                localSafety();
                // After exit, cancellation and safety are checked once more, so a late cancel
                // still throws instead of returning true.
                if(waitForExit(200)) { CheckCancelled(cancelled);localSafety();return true; }
                CheckCancelled(cancelled);
                localSafety();
                long milliseconds=elapsed();
                if(milliseconds>=30000) return false;
                if(milliseconds>=nextPulse){nextPulse=milliseconds+1000;if(pulse!=null)pulse();}
            }
        }
        /// <summary>
        /// A null cancelled delegate means the wait cannot be cancelled.
        /// </summary>
        private static void CheckCancelled(Func<bool> cancelled)
        { if(cancelled!=null&&cancelled()) throw new OperationCanceledException("线路检查已取消。"); }
    }
}
