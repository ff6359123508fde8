using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Extensions.Logging;
using RAFA.Properties;
using ThermoScientific.Logging;
using static System.Threading.Thread;

namespace RAFA.Output
{
    /// <summary>
    /// Appends timestamped lines to an audit file and keeps the file read-only between writes.
    /// </summary>
    public class JuxtaposedAutomatedFeatureAnalysisRecord
    {
        /// <summary>
        /// 50 tries with 150 ms sleeps, about 7.5 seconds, before a line is given up.
        /// </summary>
        private const int MAX_SLEEP_COUNT = 50;

        private readonly string _filePath;
        /// <summary>
        /// This lock only orders writers that share this instance; other writers are handled by the
        /// retry loop.
        /// </summary>
        private readonly System.Object fileMutex = new System.Object();
        private readonly Microsoft.Extensions.Logging.ILogger<JuxtaposedAutomatedFeatureAnalysisRecord> _logger =
            LoggerManager.Create<JuxtaposedAutomatedFeatureAnalysisRecord>();

        public JuxtaposedAutomatedFeatureAnalysisRecord(string filePath)
        {
            _filePath = filePath;

            // The folder must exist before the first append, because AppendAllLines does not
            // create directories. A bare file name is in the current folder.
            var dir = Path.GetDirectoryName(Path.GetFullPath(_filePath));
            if (!Directory.Exists(dir))
                Directory.CreateDirectory(dir);
        }

        /// <summary>
        ///     Creates a delimited string from a list of objects that have a meaningful ToString function
        /// </summary>
        /// <param name="items"></param>
        /// <param name="delimiter"></param>
        /// <returns></returns>
        private static string ListToString(IEnumerable<string> items, string delimiter = ", ")
        {
            return string.Join(delimiter, items);
        }

        /// <summary>
        ///     Adds an entry to the AFAR record file
        /// </summary>
        /// <param name="entryName">Name to be given to the entry, typically a status description</param>
        /// <param name="description">Optional description field, typically passed along an exception message</param>
        public void LogMessage(string entryName, string description)
        {
            FileAttributes fileAttributes = FileAttributes.Normal;

            string timeNow = System.DateTime.Now.ToString();
            List<string> itemsToBeAppended = new List<string>()
            {
                timeNow,
                CurrentThread.ManagedThreadId.ToString(),
                entryName
            };
            // A literal "null" text is treated the same as a null description and left out.
            if (description != null && !description.Equals("null"))
                itemsToBeAppended.Add(description);
            string[] text = { ListToString(itemsToBeAppended) };

            lock (fileMutex)
            {
                bool appended = false;
                int count = 0;
                while (!appended && count < MAX_SLEEP_COUNT)
                {
                    try
                    {
                        // The file is made writable before each try, because a previous write
                        // (of this or another writer) left it read-only.
                        if (File.Exists(_filePath))
                            File.SetAttributes(_filePath, fileAttributes);
                        File.AppendAllLines(_filePath, text);
                        appended = true;
                        // Set back to read-only straight after each append, so the file stays
                        // read-only between entries.
                        fileAttributes = FileAttributes.ReadOnly;
                        File.SetAttributes(_filePath, fileAttributes);
                    }
                    catch (System.Exception)
                    {
                        Thread.Sleep(150);
                        count++;
                        // After the last failed try, the entry is dropped with a warning and the
                        // caller is not given an exception.
                        if (count >= MAX_SLEEP_COUNT)
                        {
                            _logger.LogWarning(Resources.JAFAR_FailedToLogMessage);
                            return;
                        }
                    }
                }
            }
        }

        public void LogFileEvent(JAFARFileTypes fileType, JAFARFileActions fileAction, string fileName)
        {
            FileAttributes fileAttributes = FileAttributes.Normal;

            string timeNow = System.DateTime.Now.ToString();
            IEnumerable<string> itemsToBeAppended = new List<string>()
            {
                timeNow,
                CurrentThread.ManagedThreadId.ToString(),
                fileType.ToString(),
                fileName,
                fileAction.ToString()
            };

            // Same writable, append, read-only cycle and retry limit as LogMessage.
            string[] text = { ListToString(itemsToBeAppended) };

            lock (fileMutex)
            {
                bool appended = false;
                int count = 0;
                while (!appended && count < MAX_SLEEP_COUNT)
                {
                    try
                    {
                        if (File.Exists(_filePath))
                            File.SetAttributes(_filePath, fileAttributes);
                        File.AppendAllLines(_filePath, text);
                        appended = true;
                        fileAttributes = FileAttributes.ReadOnly;
                        File.SetAttributes(_filePath, fileAttributes);
                    }
                    catch (System.Exception)
                    {
                        Thread.Sleep(150);
                        count++;
                        if (count >= MAX_SLEEP_COUNT)
                        {
                            _logger.LogWarning(Resources.JAFAR_FailedToLogMessage);
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        ///     Give user access to change the file's attributes temporarily
        /// </summary>
        public void RestoreAccessRights()
        {
            File.SetAttributes(_filePath, FileAttributes.Normal);
        }
    }
}
