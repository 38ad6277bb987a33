/*
 * Runs the log server in the current process. It gets the singleton server and starts its receive
 * thread, then blocks the calling thread in WaitForSignals until a stop condition occurs. After
 * that it stops the server and exits with code 0; if creating or starting the server throws, it
 * exits with -1. The unhandled-exception handler shares the static terminating flag with the wait
 * loop and sends SIGUSR1 to its own process so the wait wakes at once.
 */
using System;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;

namespace Hashing
{
    internal class LogServerHost
    {
        /// <summary>
        /// Set only by OnUnhandledException; the wait loop returns on its next pass once it is
        /// true.
        /// </summary>
        private static bool terminating;
        private static LogSocketServer server;

        public static void RunLogServer() {
            Console.WriteLine("DEBUG: LogServer Start....");
            Thread.CurrentThread.Name = "JwsLogd";
            System.AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(OnUnhandledException);

            try {
                Console.WriteLine("       Create.");
                server = LogSocketServer.GetInstance();
                Console.WriteLine("       Start.");
                server.StartListening();
                Console.WriteLine("       OK.");
            }
            catch (Exception e) {
                Console.WriteLine("***    Jexus Log Server Error:{0}", e);
                Environment.Exit(-1);
                return;
            }

            WaitForSignals();

            try {
                server.Stop();
            } catch {
                Console.WriteLine("stop log server error.");
            }
            Environment.Exit(0);
        }

        private static void WaitForSignals() {
            // Captured once, so a later getppid that differs means the process was reparented,
            // which the loop treats the same as the parent exiting.
            int parentPid = Syscall.getppid();
            UnixSignal sigInt = new UnixSignal(Signum.SIGINT);
            UnixSignal sigTerm = new UnixSignal(Signum.SIGTERM);
            UnixSignal sigUsr1 = new UnixSignal(Signum.SIGUSR1);
            UnixSignal[] signals = new UnixSignal[] { sigInt, sigTerm, sigUsr1 };
            Thread.Sleep(1000);
            while (true) {
                // Times out after 2000 ms, so the stop-flag, server and parent checks run at least
                // every two seconds even when no signal arrives.
                int index = UnixSignal.WaitAny(signals, 2000);
                if (terminating) return;
                if (!server.IsRunning) return;
                // stop when the parent process is gone
                if (Syscall.kill(parentPid, 0) != 0 || Syscall.getppid() != parentPid) {
                    return;
                }
                // An index outside the array is a timeout rather than a signal, so the loop polls
                // again.
                if (index < 0 || index >= signals.Length) {
                    continue;
                }
                // Either SIGINT or SIGTERM ends the wait; only one flag is reset, with SIGINT
                // checked first.
                if (sigInt.IsSet || sigTerm.IsSet) {
                    if (sigInt.IsSet) sigInt.Reset(); else sigTerm.Reset();
                    return;
                }
                if (sigUsr1.IsSet) {
                    sigUsr1.Reset();
                    return;
                }
            }
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e) {
            if (e.IsTerminating) {
                terminating = true;
                // Raising SIGUSR1 on the own process wakes WaitAny immediately instead of after
                // the timeout.
                Syscall.kill(Syscall.getpid(), Signum.SIGUSR1);
            }
        }
    }
}
