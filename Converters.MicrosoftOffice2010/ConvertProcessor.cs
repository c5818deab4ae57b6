/*
 * Runs Office-to-PDF conversions one at a time behind a named system mutex, keeping one COM
 * application alive between conversions and quitting it after an idle period. ConvertFileToPdf
 * takes the mutex, restarts the idle timer, creates the application through CreateApplication when
 * none exists, lets a subclass adjust the thread, then hands the files to the subclass's
 * ConvertToPdf. The timer callback and Dispose try the same mutex before CommonQuitApp quits and
 * releases the application and clears the shared field. Each subclass constructor must call
 * Initialize before any other member is used.
 */
namespace Converters.MicrosoftOffice2010
{
    using System;
    using System.Globalization;
    using System.Runtime.InteropServices;
    using System.Threading;

    using NLog;

    public abstract class ConvertProcessor : IDisposable
    {
        /// <summary>
        /// Milliseconds that ConvertFileToPdf and Dispose wait for the mutex (20 s) before giving
        /// up.
        /// </summary>
        private const int conversionMaxWaitTime = 20000;
        private string name;
        /// <summary>
        /// The running COM application, or null before the first conversion and after any quit;
        /// subclasses cast it to their own Application type.
        /// </summary>
        protected object application;
        private Timer lifeTimer;
        /// <summary>
        /// Idle period in milliseconds, used as both due time and period of lifeTimer.
        /// </summary>
        private int officeIdleLifeTime;
        /// <summary>
        /// Named, so it is shared with every instance and process that opens the same name, not
        /// only with this object.
        /// </summary>
        private Mutex mutex;
        private string mutexName;
        
        protected Logger Logger { get; private set; }

        /// <summary>
        /// Empty after a successful ConvertFileToPdf; on every false result it holds a message
        /// saying why.
        /// </summary>
        public string ConversionError { get; protected set; }

        /// <summary>
        /// Until this runs, the mutex, timer and logger are null and every public member fails.
        /// </summary>
        protected void Initialize(int officeIdleLifeTime, string mutexName, string name, Logger logger)
        {
            Logger = logger;
            this.mutexName = mutexName;
            this.officeIdleLifeTime = officeIdleLifeTime;
            this.name = name;
            mutex = new Mutex(false, mutexName);
            // This constructor creates the timer disarmed, with infinite due time and period; only
            // ConvertFileToPdf arms it.
            lifeTimer = new Timer(OnLifeTimerTick);
            Logger.Info(string.Format("ConvertProcessor for {0} was successfully initialized.", name));
        }

        public void Dispose()
        {
            // Quits under the mutex, waiting for a running conversion or tick as long as a
            // conversion waits; the timer is disposed before the mutex is closed.
            bool locked = mutex.WaitOne(conversionMaxWaitTime, false);
            try
            {
                CommonQuitApp();
            }
            finally
            {
                // ReleaseMutex throws when the mutex is not owned, so it is released only after a
                // successful wait.
                if (locked)
                {
                    mutex.ReleaseMutex();
                }
            }
            lifeTimer.Dispose();
            mutex.Close();
        }

        public bool ConvertFileToPdf(string inputFile, string outputFile)
        {
            // Cleared first so a message left by an earlier call is never reported for this one.
            ConversionError = "";

            if (mutex.WaitOne(conversionMaxWaitTime, false))
            {
                // Saved because SetEnviromentBeforeConverting may change the thread culture; the
                // finally block puts it back.
                CultureInfo previousCulture = CultureInfo.CurrentCulture;
                try
                {
                    // Restarts the idle countdown: with 10000 ms the tick fires 10 s after this
                    // conversion starts and every 10 s after that, until CommonQuitApp disarms it.
                    lifeTimer.Change(officeIdleLifeTime, officeIdleLifeTime);
                    // True on the first conversion and after an idle quit or a quit forced by a
                    // subclass, so a fresh application is created.
                    if (application == null)
                    {
                        ForceGarbageCollection();
                        Logger.Info(string.Format("Creating {0} application.", name));
                        application = CreateApplication();
                    }

                    // Called inside the try, so whatever it changes on the thread is undone by the
                    // finally block.
                    SetEnviromentBeforeConverting();
                    return ConvertToPdf(inputFile, outputFile);
                }
                catch (Exception ex)
                {
                    // An application that cannot be created (Office not installed) fails this
                    // conversion instead of escaping from the converter.
                    Logger.Error(ex, string.Format("Error during {0} conversion.", name));
                    ConversionError = string.Format("Unsuccessful {0} conversion {1}", name, ex.Message);
                    return false;
                }
                finally
                {
                    Thread.CurrentThread.CurrentCulture = previousCulture;
                    mutex.ReleaseMutex();
                }
            }
            else
            {
				Logger.Info(string.Format("Conversion error: Mutex {0} timeout (ConversionMaxWaitTime) expired during conversion.", mutexName));
                // Due time 0 makes the tick run at once and try the mutex for 100 ms to quit the
                // application.
                lifeTimer.Change(0, officeIdleLifeTime);
                ConversionError = "Unsuccessful conversion - Mutex Timeout Expired";
                return false;
            }
        }

        protected abstract object CreateApplication();

        protected abstract void QuitApplication();

        protected abstract bool ConvertToPdf(string inputFile, string outputFile);

        /// <summary>
        /// Waits only 100 ms so a running conversion is not held up; if the mutex is busy this tick
        /// is skipped and the timer's period brings the next try.
        /// </summary>
        private void OnLifeTimerTick(object o)
        {
            if (mutex.WaitOne(100, false))
            {
                try
                {
                    CommonQuitApp();
                }
                finally
                {
                    mutex.ReleaseMutex();
                }
            }
            else
            {
                Logger.Info(string.Format("Mutex {0} timeout expired during timer Tick.", mutexName));
            }
        }

        /// <summary>
        /// Takes no lock itself. Quit errors are logged and swallowed so the COM object is still
        /// released, the field cleared and the timer disarmed; the next conversion then creates a
        /// new application.
        /// </summary>
        protected void CommonQuitApp()
        {
            if (application != null)
            {
                try
                {
                    Logger.Info(string.Format("Quitting from {0} application.", name));
                    QuitApplication();
                }
                catch (Exception ex)
                {
                    Logger.Info(ex, "Quit from {0} application failed.", name);
                }

                // Drops the runtime wrapper's reference count to zero, letting go of the COM
                // application.
                Marshal.FinalReleaseComObject(application);
            }

            application = null;
            // -1 is Timeout.Infinite, which disarms the timer until the next conversion arms it.
            lifeTimer.Change(-1, -1);
        }

        /// <summary>
        /// Runs a full collection and waits for finalizers before a new application is created, so
        /// wrappers still pending from earlier COM objects are finalized first.
        /// </summary>
        private static void ForceGarbageCollection()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Called under the mutex before each conversion; the default changes nothing.
        /// </summary>
        protected virtual void SetEnviromentBeforeConverting()
        {
        }
    }
}
