/*
 * Saves a Word document on a worker thread and, if the save outlasts the timeout, interrupts it
 * through a token bound to that thread.
 */
using Aspose.Words;
using System;
using System.Threading;

namespace AsposeConverter
{
    public class WordDocument : Document
    {
        public WordDocument(string fileName) 
            : base(fileName)
        {
        }

        /// <summary>
        /// Exceptions from Save are caught on the worker thread and never reach the caller.
        /// </summary>
        public void TryToSave(string fileName, SaveFormat saveFormat, int timeout)
        {
            var token = new InterruptionToken();
            SaveWithinTimeout(token, () =>
            {
                token.BindToCurrentThread();
                try
                {
                    Save(fileName, saveFormat);
                }
                catch (Exception)
                {
                }
            }, timeout);
        }

        private static void SaveWithinTimeout(InterruptionToken token, ThreadStart threadStart, int timeout)
        {
            var thread = new Thread(threadStart);
            thread.Start();
            // Join takes milliseconds; after an interrupt this returns without waiting any longer.
            if (!thread.Join(timeout))
            {
                token.Interrupt();
            }
        }
    }
}
