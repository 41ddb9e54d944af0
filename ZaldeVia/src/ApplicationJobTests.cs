using System;
using System.Diagnostics;

namespace ZaldeVia
{
    /// <summary>
    /// Checks the game job naming, the launch gate and the launched-process identity. It creates no
    /// job and starts nothing, so it needs no elevation and changes no service, route or driver.
    /// </summary>
    internal static class ApplicationJobTests
    {
        public static void Run(Action<bool, string> check)
        {
            string first = ApplicationLaunchGroup.NewJobName();
            string second = ApplicationLaunchGroup.NewJobName();
            // ValidateApplicationJob throws for any name the service would refuse, which ends the run.
            RoutingServiceSession.ValidateApplicationJob(first);
            RoutingServiceSession.ValidateApplicationJob(second);
            check(first != second, "each launch group gets its own product job name");

            var now = DateTime.UtcNow;
            var status = new RoutingSessionStatus { Phase = "ready", ApplicationJob = first, UpdatedUtc = now.Ticks };
            check(ApplicationLaunchGroup.LaunchReady(status, first, now),
                "game launches once the service is ready with this group's job");
            check(!ApplicationLaunchGroup.LaunchReady(status, second, now),
                "service bound to another job cannot carry this group's games");
            check(!ApplicationLaunchGroup.LaunchReady(null, first, now),
                "no session status means no launch");

            using (var self = Process.GetCurrentProcess())
            {
                var launched = new ApplicationLaunchedProcess(self.Id, self.StartTime.ToUniversalTime());
                check(ApplicationLaunchGroup.IsRunning(launched) && ApplicationLaunchGroup.IsSameProcess(launched, self),
                    "launched process is recognised by id and start time");
                // The same id with another start time is what a reused process id looks like.
                var reused = new ApplicationLaunchedProcess(self.Id, launched.StartTimeUtc.AddSeconds(-1));
                check(!ApplicationLaunchGroup.IsRunning(reused) && !ApplicationLaunchGroup.IsSameProcess(reused, self),
                    "reused process id is not taken for the launched game");
                check(!ApplicationLaunchGroup.IsRunning(new ApplicationLaunchedProcess(-1, launched.StartTimeUtc)),
                    "unknown process id counts as exited");
            }
        }
    }
}
