/*
 * Runs an external executable to completion and returns its exit code, keeping the current Process
 * in a field so Terminate can kill it from another call. The argument overload joins its arguments
 * with single spaces and turns Win32 start failures into FileNotFoundException or IOException.
 * Each run disposes its process after reading the exit code.
 */
namespace Converters.ImageMagick
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Diagnostics;
    using System.Linq;

    public class Fork
    {
        private readonly string processExeName;
        private Process process;

        public Fork(string processExeName)
        {
            this.processExeName = processExeName;
        }

        public int Run()
        {
            process = new Process { StartInfo = { FileName = processExeName } };
            process.Start();
            process.WaitForExit();
            var exitCode = process.ExitCode;
            process.Dispose();
            return exitCode;
        }

        public int Run(params string[] args)
        {
            process = new Process { StartInfo = { FileName = processExeName } };
            // Arguments are joined with one space and no quoting, so {"-page a4", "\"a b.png\""}
            // becomes -page a4 "a b.png"; callers must quote paths themselves, and an empty array
            // makes the unseeded Aggregate throw.
            var concatenatedArguments = args.Aggregate((current, rest) => current + " " + rest);
            var started = false;
            process.StartInfo.Arguments = concatenatedArguments;

            try
            {
                started = process.Start();
            }
            catch (Win32Exception ex)
            {
                var message = string.Format("Could run {0}", processExeName);

                switch (ex.NativeErrorCode) //// http://msdn.microsoft.com/en-us/library/windows/desktop/ms681381.aspx
                {
                    case 0x2: //// The system cannot find the path specified.
                        throw new FileNotFoundException(message, ex);
                    case 0x5: //// Access is denied.
                        throw new IOException(message, ex);
                    default:
                        throw new IOException(message, ex);
                }
            }
            finally
            {
                // If Start threw, started is still false, so the exception is rethrown without
                // waiting on a process that never ran.
                if (started)
                {
                    process.WaitForExit();
                }
            }

            var exitCode = process.ExitCode;
            process.Dispose();
            return exitCode;
        }

        public void Terminate()
        {
            if (process != null)
            {
                process.Kill();
            }
        }
    }
}
