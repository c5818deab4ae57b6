// Stand-in for the print-management server: the console program. Usage:
//   mono ServerStandIn.exe data.json
// It serves the data file until Ctrl+C / SIGINT (or SIGTERM) and prints one line for every
// request handled.
using System;
using System.Reflection;
using System.Threading;

namespace ServerStandIn
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: ServerStandIn.exe <data.json>");
                return 2;
            }

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            WatchUnixSignals(stop);

            using (var standIn = StandIn.FromFile(args[0]))
            {
                var output = new object();
                standIn.RequestHandled += line =>
                {
                    lock (output)
                    {
                        Console.WriteLine(line);
                    }
                };

                standIn.Start();
                var data = standIn.Data;
                Console.WriteLine($"Server stand-in on {standIn.Address}: controller {data.ControllerPort}, spooler HTTP {data.SpoolerHttpPort}, " +
                                  $"web {data.WebPort}, print {data.PrintPort} (0 = off); jobs in {standIn.JobsFolder}. Ctrl+C stops it.");
                stop.WaitOne();
                Console.WriteLine("Stopping.");
            }

            return 0;
        }

        /// <summary>
        /// Under Mono, Console.CancelKeyPress only sees Ctrl+C when stdin is a terminal, and a
        /// program started in the background by a script inherits SIGINT as ignored. Mono's own
        /// Mono.Posix (UnixSignal, looked up at run time so nothing extra is referenced) catches
        /// SIGINT and SIGTERM in both cases. Elsewhere this does nothing.
        /// </summary>
        private static void WatchUnixSignals(ManualResetEvent stop)
        {
            try
            {
                var signalType = Type.GetType("Mono.Unix.UnixSignal, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
                var signumType = Type.GetType("Mono.Unix.Native.Signum, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756");
                if (signalType == null || signumType == null)
                {
                    return;
                }

                var signals = Array.CreateInstance(signalType, 2);
                signals.SetValue(Activator.CreateInstance(signalType, Enum.Parse(signumType, "SIGINT")), 0);
                signals.SetValue(Activator.CreateInstance(signalType, Enum.Parse(signumType, "SIGTERM")), 1);
                var waitAny = signalType.GetMethod("WaitAny", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { signals.GetType(), typeof(int) }, null);

                new Thread(() =>
                {
                    waitAny.Invoke(null, new object[] { signals, -1 });
                    stop.Set();
                }) { IsBackground = true, Name = "Signal watcher" }.Start();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Signals are not watched: " + ex.Message);
            }
        }
    }
}
