// Part of the Topshelf stand-in: under Mono without a terminal (stdin/stdout redirected, run in
// the background) Console.CancelKeyPress never fires, so SIGINT and SIGTERM are also watched with
// Mono.Posix's UnixSignal. It is loaded by reflection, so nothing extra is needed elsewhere.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace Topshelf
{
    internal sealed class UnixSignalWatcher : IDisposable
    {
        private const string UnixSignalTypeName =
            "Mono.Unix.UnixSignal, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756";
        private const string SignumTypeName =
            "Mono.Unix.Native.Signum, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756";

        private readonly Dictionary<string, WaitHandle> signals;
        private readonly Action<string> onSignal;
        private volatile bool disposed;

        private UnixSignalWatcher(Dictionary<string, WaitHandle> signals, Action<string> onSignal)
        {
            this.signals = signals;
            this.onSignal = onSignal;
            var thread = new Thread(Watch) { IsBackground = true, Name = "Topshelf signal watcher" };
            thread.Start();
        }

        // Returns null when not running under Mono on Unix or when Mono.Posix is not there.
        public static UnixSignalWatcher TryStart(Action<string> onSignal)
        {
            if (Type.GetType("Mono.Runtime") == null || Environment.OSVersion.Platform != PlatformID.Unix)
            {
                return null;
            }

            try
            {
                Type unixSignalType = Type.GetType(UnixSignalTypeName, true);
                Type signumType = Type.GetType(SignumTypeName, true);
                var signals = new Dictionary<string, WaitHandle>();
                foreach (string name in new[] { "SIGINT", "SIGTERM" })
                {
                    object signum = Enum.Parse(signumType, name);
                    signals[name] = (WaitHandle)Activator.CreateInstance(unixSignalType, signum);
                }

                return new UnixSignalWatcher(signals, onSignal);
            }
            catch (Exception e)
            {
                HostFactory.Log("Unix signals are not watched: " + e.Message);
                return null;
            }
        }

        public void Dispose()
        {
            disposed = true;
            foreach (WaitHandle signal in signals.Values)
            {
                // Closing a UnixSignal puts back the signal's previous handler.
                signal.Close();
            }
        }

        private void Watch()
        {
            try
            {
                while (!disposed)
                {
                    foreach (KeyValuePair<string, WaitHandle> signal in signals)
                    {
                        if (!disposed && signal.Value.WaitOne(100, false))
                        {
                            signal.Value.GetType().GetMethod("Reset", Type.EmptyTypes).Invoke(signal.Value, null);
                            onSignal(signal.Key);
                        }
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                // Closed while waiting: the host has finished.
            }
            catch (TargetInvocationException)
            {
                // Reset on a signal closed meanwhile: the host has finished.
            }
        }
    }
}
