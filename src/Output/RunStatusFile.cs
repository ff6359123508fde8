/*
 * Turns a run-status event into writes on a RunStatus.xml file kept in the folder of the current
 * run's path. Most event kinds set one status for run runNo through
 * RunStatusXml.UpdateAnalysisStatus, and Initial writes the file's starting content first. EField
 * and StageFieldEnd instead write four numeric values for that run, and Overall marks the active
 * analysis by zero-based index. Calls carry no state between them; each one derives the file name
 * afresh from currentRunFullName.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using ThermoScientific.AFA.Enums;
using ThermoScientific.Logging;

namespace RAFA.Output
{
    public static class RunStatusFile
    {
        /// <summary>
        /// The int values follow declaration order, Initial being 0 and Pause 7, so inserting or
        /// reordering members changes the stored numbers of any later ones.
        /// </summary>
        public enum RunStatusDataType : int
        {
            Initial,
            EField,
            RunStart,
            StageFieldEnd,
            RunSuccess,
            RunFailure,
            Overall,
            Pause
        };

        public static void OutputDataToRunStatus(string currentRunFullName,
                                                 RunStatusDataType runStatusDataType,
                                                 int currentEfield,
                                                 int runNo,
                                                 int tileNumber,
                                                 int runParticleCount)
        {
            // A null or empty run name returns at once and writes no file.
            if (currentRunFullName == null || currentRunFullName.Equals(""))
                return;

            // The status file sits beside the run file: D:\Runs\A\run1.xml gives
            // D:\Runs\A\RunStatus.xml. A name with no backslash makes LastIndexOf return -1, and
            // Substring then throws ArgumentOutOfRangeException.
            string runStatusFileName =
                $"{currentRunFullName.Substring(0, currentRunFullName.LastIndexOf('\\'))}\\RunStatus.xml";

            RunStatus runStatus;

            // A kind without a case here would write nothing; every current member of
            // RunStatusDataType has one.
            switch (runStatusDataType)
            {
                case RunStatusDataType.Initial: // when the RunStatus.xml first created by GUI
                    RunStatusXml.WriteInitialRunStatusXml(runStatusFileName, currentRunFullName);

                    // Updated the analysis setting Result>Analysis to "Active"
                    runStatus = RunStatus.Active;
                    RunStatusXml.UpdateAnalysisStatus(runStatusFileName, runNo, runStatus);

                    break;

                case RunStatusDataType.RunStart: // Updated the analysis setting Result>Analysis to "Active"
                    runStatus = RunStatus.Active;
                    RunStatusXml.UpdateAnalysisStatus(runStatusFileName, runNo, runStatus);

                    break;

                case RunStatusDataType.EField:
                case RunStatusDataType.StageFieldEnd:
                    // The three lists line up by position: slot i pairs element i with
                    // runNumbers[i] and parameters[i]. The field number gets currentEfield, the
                    // particle count gets runParticleCount, the current field gets tileNumber and
                    // the active analysis gets runNo. Adding an element means adding to all three
                    // lists at the same position.
                    List<RunStatusXml.RUNSTATUS_ELEMENT> newRunStatusElements =
                        new List<RunStatusXml.RUNSTATUS_ELEMENT>
                        {
                            RunStatusXml.RUNSTATUS_ELEMENT.DOANALYSIS_CURRENTEFIELDNUM,
                            RunStatusXml.RUNSTATUS_ELEMENT.DOANALYSIS_PARTICLECOUNT,
                            RunStatusXml.RUNSTATUS_ELEMENT.DOANALYSIS_CURRENTFIELD,
                            RunStatusXml.RUNSTATUS_ELEMENT.DOANALYSISSET_ACTIVEANALYSIS
                        };

                    List<int> runNumbers = new List<int>
                    {
                        runNo,
                        runNo,
                        runNo,
                        runNo
                    };

                    List<int> parameters = new List<int>
                    {
                        currentEfield,
                        runParticleCount,
                        tileNumber,
                        runNo
                    };

                    RunStatusXml.UpdateRunStatusElements(runStatusFileName,
                                                         newRunStatusElements,
                                                         runNumbers,
                                                         parameters);

                    break;

                case RunStatusDataType.RunSuccess: // When the analysis Run finished successfully
                    runStatus = RunStatus.RunComplete;
                    RunStatusXml.UpdateAnalysisStatus(runStatusFileName, runNo, runStatus);

                    break;

                case RunStatusDataType.RunFailure: // When the analysis Run aborted with an error
                    runStatus = RunStatus.RunAbort;
                    RunStatusXml.UpdateAnalysisStatus(runStatusFileName, runNo, runStatus);

                    break;

                case RunStatusDataType.Pause: // When the analysis Run is paused
                    runStatus = RunStatus.Pause;
                    RunStatusXml.UpdateAnalysisStatus(runStatusFileName, runNo, runStatus);

                    break;

                // Only call on a successful analysis,
                // will not overwrite the individual successes/failures/paused statuses
                case RunStatusDataType.Overall: // When the entire analysis (for all runs) finishes
                    // For example runNo 3 becomes index 2, and a runNo of 0 would pass -1.
                    RunStatusXml.UpdateActiveAnalysis(runStatusFileName, runNo - 1); // Run number is one-based, not index-based
                    break;
            }
        }

        private static readonly Microsoft.Extensions.Logging.ILogger _log = LoggerManager.Create<RunStatusXml>();
    }
}
