// Part of the Topshelf stand-in: under Mono without a terminal (stdin/stdout redirected, run in
// the background) Console.CancelKeyPress never fires, so SIGINT and SIGTERM are also watched with
// Mono.Posix's UnixSignal (always under Mono; on a terminal it takes SIGINT over from the console).
// It is loaded by reflection, so nothing extra is needed elsewhere.
using System;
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

        private static readonly string[] SignalNames = { "SIGINT", "SIGTERM" };

        // A UnixSignal[] (one per name above) and UnixSignal.WaitAny(UnixSignal[], int): waiting
        // on each signal in turn loses signals when there are several, WaitAny does not.
        private readonly Array signals;
        private readonly MethodInfo waitAny;
        private readonly Action<string> onSignal;
        private volatile bool disposed;

        private UnixSignalWatcher(Array signals, MethodInfo waitAny, Action<string> onSignal)
        {
            this.signals = signals;
            this.waitAny = waitAny;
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
                MethodInfo waitAny = unixSignalType.GetMethod("WaitAny", new[] { unixSignalType.MakeArrayType(), typeof(int) });
                Array signals = Array.CreateInstance(unixSignalType, SignalNames.Length);
                for (int i = 0; i < SignalNames.Length; i++)
                {
                    object signum = Enum.Parse(signumType, SignalNames[i]);
                    signals.SetValue(Activator.CreateInstance(unixSignalType, signum), i);
                }

                return new UnixSignalWatcher(signals, waitAny, onSignal);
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
            foreach (WaitHandle signal in signals)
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
                    // Answers the index of the signal that came, or something else on timeout.
                    int index = (int)waitAny.Invoke(null, new object[] { signals, 250 });
                    if (!disposed && index >= 0 && index < SignalNames.Length)
                    {
                        object signal = signals.GetValue(index);
                        signal.GetType().GetMethod("Reset", Type.EmptyTypes).Invoke(signal, null);
                        onSignal(SignalNames[index]);
                    }
                }
            }
            catch (TargetInvocationException)
            {
                // A signal closed while waiting: the host has finished.
            }
            catch (ObjectDisposedException)
            {
                // A signal closed while waiting: the host has finished.
            }
        }
    }
}
