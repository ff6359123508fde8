using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ThermoScientific.Utils;

namespace RAFA.Output
{
    /// <summary>
    /// Manages the RunProgressFiles
    /// </summary>
    public class ProgressFileManager : Notifies
    {
        /// <summary>
        /// List of all RunProgressFiles.
        /// Normally there should be only one, but with "sequential analyses", there can be more.
        /// </summary>
        public IList<RunProgressFile> RunProgressFiles { get; } = new List<RunProgressFile>();

        public event EventHandler<string> ProgressFileUpdated;

        /// <summary>
        /// Points to the last runProgressFile if the user setups the analyses within one run file or before the run is finished.
        /// </summary>
        public RunProgressFile CurrentRunProgressFile { get; private set; }

        private string ProgressTextPath { get; }

        public ProgressFileManager(string progressTextPath)
        {
            ProgressTextPath = progressTextPath;
        }

        public RunProgressFile GetOrCreateNextRunProgressFile(string runName, AfaAnalysisDescription analysisDescription = null)
        {
            // Check if there is already a run progress file with the given run name (i.e. analysis setup).
            RunProgressFile runProgressFile = RunProgressFiles.LastOrDefault(rpf => rpf.AnalysisDescription.AnalysisName == runName);

            // If not, check if there is a run progress file that has no analysis name. In this case a new one is not
            // necessary, so use it. There can be cases where a length analysis is done before the user applied a
            // recipe (or setup analyses), in this case they will be appended in the same run/progress file.
            if (runProgressFile == null)
            {
                var lastRpf = RunProgressFiles.LastOrDefault();
                // Reuses the last record when it has no analysis name yet or when no run name is
                // given, so an unnamed analysis joins the latest run instead of starting a new
                // record.
                if (lastRpf != null && (string.IsNullOrEmpty(lastRpf.AnalysisDescription.AnalysisName) || string.IsNullOrEmpty(runName)))
                {
                    runProgressFile = lastRpf;
                    // An empty run name never clears a name the reused record already has.
                    if (!string.IsNullOrEmpty(runName))
                    {
                        runProgressFile.AnalysisDescription.AnalysisName = runName;
                    }
                }
                else
                {
                    // Otherwise create a new one.
                    runProgressFile = new RunProgressFile(analysisDescription ?? new AfaAnalysisDescription { AnalysisName = runName ?? "" });
                    // Records stay in creation order; the lookups by last entry and the output
                    // order depend on it.
                    RunProgressFiles.Add(runProgressFile);
                }
            }

            // The found, reused or new record becomes current in every case.
            CurrentRunProgressFile = runProgressFile;
            return runProgressFile;
        }

        public void Update()
        {
            var sb = new StringBuilder();

            // Only print the heading once, like in the X50, namely in the first run file. Otherwise this might
            // confuse users, if they save the progress.txt after appending more analyses after the completion.
            if (RunProgressFiles.Any(rpf => rpf.RunFinished))
            {
                // Takes the heading from the first finished run only, so it appears once even when
                // several finished runs follow; with no finished run the text stays empty.
                sb.Append(RunProgressFiles.First(rpf => rpf.RunFinished).GetHeadingTxt());
            }

            foreach (var runProgressFile in RunProgressFiles.Where(rpf => rpf.RunFinished))
            {
                sb.Append(runProgressFile.GetProgressTxt());
            }

            var content = sb.ToString();
            // The whole file is rewritten each time, so it always holds every finished run, and
            // listeners receive the same text.
            SaveToFile(content);
            ProgressFileUpdated?.Invoke(this, content);
        }

        private void SaveToFile(string content)
        {
            // A bare file name is in the current folder, which exists.
            var folderPath = Path.GetDirectoryName(Path.GetFullPath(ProgressTextPath));
            if (!Directory.Exists(folderPath)) Directory.CreateDirectory(folderPath);
            File.WriteAllText(ProgressTextPath, content);
        }
    }
}
