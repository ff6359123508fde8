/*
 * Maintains a run status XML file that records the index of the active analysis and, for each
 * analysis in an AFA configuration, its status, current field, current e-field and particle count.
 * WriteInitialRunStatusXml builds the file with one DoAnalysis entry per Analysis node in the AFA
 * file, every value "0". The Update methods then load it through OpenXML, change node text found
 * by fixed XPaths, and write it back through SaveXML. Every public method holds the static mutex
 * across its whole read-modify-write, so calls from threads of this process don't interleave.
 * Updates do nothing while the file is missing, so the initial write must come first.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Xml;
using ThermoScientific.AFA.Enums;
using ThermoScientific.Logging;

namespace RAFA.Output
{
    public class RunStatusXml
    {
        private static readonly ILogger _log = LoggerManager.Create<RunStatusXml>();

        /// <summary>
        /// Selects the node that UpdateRunStatusElement and UpdateRunStatusElements write. The
        /// first member maps to the single ActiveAnalysis node, and the rest map to one child of
        /// each DoAnalysis, so those need an analysis index.
        /// </summary>
        public enum RUNSTATUS_ELEMENT
        {
            DOANALYSISSET_ACTIVEANALYSIS = 0,
            DOANALYSIS_STATUS,
            DOANALYSIS_CURRENTFIELD,
            DOANALYSIS_CURRENTEFIELDNUM,
            DOANALYSIS_PARTICLECOUNT
        }

        /// <summary>
        /// Every node created by the initial write starts with this text.
        /// </summary>
        private const string DEFAULT_NODE_VALUE = "0";
        /// <summary>
        /// This path is read from the AFA configuration file, not the run status file, to count
        /// analyses.
        /// </summary>
        private const string XPATH_AFA_ANALYSES = @"/AFAConfiguration/AnalysisList/Analysis";
        private const string XPATH_RUNSTATUS_ACTIVEANALYSIS = @"/DoAnalysisSet/ActiveAnalysis";
        private const string XPATH_RUNSTATUS_STATUS = @"/DoAnalysisSet/DoAnalysisList/DoAnalysis/Status";
        private const string XPATH_RUNSTATUS_CURRENTFIELD = @"/DoAnalysisSet/DoAnalysisList/DoAnalysis/CurrentField";
        private const string XPATH_RUNSTATUS_CURRENTEFIELD = @"/DoAnalysisSet/DoAnalysisList/DoAnalysis/CurrentEField";
        private const string XPATH_RUNSTATUS_PARTICLECOUNT = @"/DoAnalysisSet/DoAnalysisList/DoAnalysis/ParticleCount";
        /// <summary>
        /// The mutex is unnamed, so it serializes access only among threads of this process, and it
        /// is shared by every method here. GetAFATemplateRunCount acquires it again while
        /// WriteInitialRunStatusXml holds it, which a Mutex allows for its owning thread.
        /// </summary>
        private static Mutex runStatusMutex = new Mutex();
        /// <summary>
        /// Fallback run count, used only when an AFA file loads but holds no Analysis nodes.
        /// </summary>
        public static int NumRuns = 0;

        /// <summary>
        /// Loads the file and retries by recursion on any failure, up to a hundred attempts 10 ms
        /// apart. It returns null only if every attempt fails. OpenOrCreate means a missing file is
        /// created empty, and loading an empty file throws, so a missing file consumes the retries.
        /// </summary>
        private static XmlDocument OpenXML(string filename, int retryCount)
        {
            XmlDocument xDoc = new XmlDocument();
            FileStream fs = null;
            try
            {
                fs = new FileStream(filename, FileMode.OpenOrCreate, FileAccess.Read);
                xDoc.Load(fs);
            }
            catch
            {
                if (fs != null) fs.Close();
                Thread.Sleep(10);
                if (retryCount < 100)
                    xDoc = OpenXML(filename, retryCount + 1);
                else
                {
                    if (fs != null) fs.Close();
                    return null;
                }
            }
            if (fs != null) fs.Close();

            return xDoc;
        }

        /// <summary>
        /// Writes the file fresh; a file that can't be opened is left as it was. A failed attempt
        /// retries by recursion, up to a hundred attempts 10 ms apart. The result of that retry is
        /// not used, so the caller still receives xDoc. A null document (one that couldn't be
        /// opened) is not saved.
        /// </summary>
        private static XmlDocument SaveXML(string filename, XmlDocument xDoc, int retryCount)
        {
            if (xDoc == null) return null;
            FileStream fs = null;
            try
            {
                fs = new FileStream(filename, FileMode.Create, FileAccess.Write);
                xDoc.Save(fs);
            }
            catch
            {
                if (retryCount < 100)
                {
                    if (fs != null) fs.Close();
                    Thread.Sleep(10);
                    SaveXML(filename, xDoc, retryCount + 1);
                }
                else
                {
                    if (fs != null) fs.Close();
                    return null;
                }
            }
            if (fs != null) fs.Close();

            return xDoc;
        }

        /// <summary>
        /// Replaces the run status file with a fresh skeleton. A failed delete is only logged, and
        /// the writer then still tries to create the file, which replaces any existing one. If the
        /// directory doesn't exist, nothing is written.
        /// </summary>
        public static void WriteInitialRunStatusXml(string xmlFile, string afaFile)
        {
            runStatusMutex.WaitOne();
            try
            {
                if (File.Exists(xmlFile))
                {
                    try
                    {
                        File.Delete(xmlFile);
                    }
                    catch
                    {
                        _log.LogError("Failure in RunStatusXml!!!");
                    }
                }
                // xmlFile must contain a backslash, because the directory is cut at the last one.
                // Without one, Substring throws, the finally block still releases the mutex, and
                // the exception reaches the caller.
                string dir = xmlFile.Substring(0, xmlFile.LastIndexOf('\\'));

                XmlWriterSettings settings = new XmlWriterSettings();
                settings.CloseOutput = true;

                if (Directory.Exists(dir))
                {
                    using (XmlWriter writer = XmlWriter.Create(xmlFile, settings))
                    {
                        writer.WriteStartDocument();
                        writer.WriteStartElement("DoAnalysisSet");
                        writer.WriteElementString("ActiveAnalysis", DEFAULT_NODE_VALUE);
                        writer.WriteStartElement("DoAnalysisList");
                        // The loop bound is evaluated on each pass, so the AFA file is read again
                        // for every entry. With three Analysis nodes this writes entries with
                        // Index 0, 1 and 2, and a missing AFA file gives none.
                        for (int i = 0; i < GetAFATemplateRunCount(afaFile); i++)
                        {
                            writer.WriteStartElement("DoAnalysis");
                            writer.WriteAttributeString("Index", i.ToString());
                            writer.WriteElementString("Status", DEFAULT_NODE_VALUE);
                            writer.WriteElementString("CurrentField", DEFAULT_NODE_VALUE);
                            writer.WriteElementString("CurrentEField", DEFAULT_NODE_VALUE);
                            writer.WriteElementString("ParticleCount", DEFAULT_NODE_VALUE);
                            writer.WriteEndElement();
                        }
                        writer.WriteEndElement();
                        writer.WriteEndDocument();
                        writer.Close();
                    }
                }
            }
            finally
            {
                runStatusMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Sets the ActiveAnalysis text to newVal. Any exception, including one from a document
        /// OpenXML couldn't load, goes to the console and leaves the file unchanged, and the mutex
        /// is released after the catch.
        /// </summary>
        public static void UpdateActiveAnalysis(string xmlFile, int newVal)
        {
            runStatusMutex.WaitOne();
            if (File.Exists(xmlFile))
            {
                try
                {
                    XmlDocument xDoc = OpenXML(xmlFile, 0);
                    XmlNode rsAnalysis = xDoc.SelectSingleNode(XPATH_RUNSTATUS_ACTIVEANALYSIS);
                    if (rsAnalysis != null)
                    {
                        rsAnalysis.InnerText = newVal.ToString();
                        SaveXML(xmlFile, xDoc, 0);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
            runStatusMutex.ReleaseMutex();
        }

        /// <summary>
        /// analysisIndex is one-based here: 1 writes the first DoAnalysis Status, stored as the
        /// status's integer value. An index of 0 or below fails the lookup, which is logged and
        /// leaves the file unchanged. An index above the entry count is skipped without a log.
        /// </summary>
        public static void UpdateAnalysisStatus(string xmlFile, int analysisIndex, RunStatus status)
        {
            runStatusMutex.WaitOne();
            if (File.Exists(xmlFile))
            {
                XmlDocument xDoc = OpenXML(xmlFile, 0);
                XmlNodeList rsAnalysisList = xDoc?.SelectNodes(XPATH_RUNSTATUS_STATUS);
                if (rsAnalysisList != null && analysisIndex <= rsAnalysisList.Count)
                {
                    try
                    {
                        rsAnalysisList[analysisIndex - 1].InnerText = ((int)status).ToString();
                        SaveXML(xmlFile, xDoc, 0);
                    }
                    catch
                    {
                        _log.LogError("Failure in RunStatusXml in UpdateAnalysisStatus!!!");
                    }
                }
            }
            runStatusMutex.ReleaseMutex();
        }

        /// <summary>
        /// Pairs analysisIndexes[i] with statuses[i]. Unlike in UpdateAnalysisStatus, the indexes
        /// are zero-based, so 0 writes the first Status. Indexes past the end are skipped, and a
        /// lookup that throws, such as a missing statuses entry, is logged, and the loop goes on.
        /// </summary>
        public static void UpdateAnalysisStatuses(string xmlFile, List<int> analysisIndexes, List<RunStatus> statuses)
        {
            runStatusMutex.WaitOne();
            if (File.Exists(xmlFile))
            {
                XmlDocument xDoc = OpenXML(xmlFile, 0);
                for (int i = 0; i < analysisIndexes.Count; i++)
                {
                    XmlNodeList rsAnalysisList = xDoc?.SelectNodes(XPATH_RUNSTATUS_STATUS);
                    if (rsAnalysisList != null && analysisIndexes[i] + 1 <= rsAnalysisList.Count)
                    {
                        try
                        {
                            rsAnalysisList[analysisIndexes[i]].InnerText = ((int)statuses[i]).ToString();
                        }
                        catch
                        {
                            _log.LogError("Failure in RunStatusXml in UpdateAnalysisStatuses!!!");
                        }
                    }
                }
                // Runs even when no entry changed, so the file is rewritten, but a null document
                // from OpenXML is not saved.
                SaveXML(xmlFile, xDoc, 0);
            }
            runStatusMutex.ReleaseMutex();
        }

        /// <summary>
        /// Writes val into the chosen element of one DoAnalysis entry, with analysisIndex
        /// zero-based. For example, DOANALYSIS_PARTICLECOUNT with index 2 sets the third entry's
        /// ParticleCount. An index past the end leaves the file unchanged.
        /// </summary>
        public static void UpdateRunStatusElement(string xmlFile, RUNSTATUS_ELEMENT element, int analysisIndex, int val)
        {
            runStatusMutex.WaitOne();
            if (File.Exists(xmlFile))
            {
                XmlDocument xDoc = OpenXML(xmlFile, 0);

                string xPath = "";

                switch (element)
                {
                    case RUNSTATUS_ELEMENT.DOANALYSISSET_ACTIVEANALYSIS:
                        xPath = XPATH_RUNSTATUS_ACTIVEANALYSIS;
                        // no list here
                        analysisIndex = 0;
                        break;
                    case RUNSTATUS_ELEMENT.DOANALYSIS_STATUS:
                        xPath = XPATH_RUNSTATUS_STATUS;
                        break;
                    case RUNSTATUS_ELEMENT.DOANALYSIS_CURRENTFIELD:
                        xPath = XPATH_RUNSTATUS_CURRENTFIELD;
                        break;
                    case RUNSTATUS_ELEMENT.DOANALYSIS_CURRENTEFIELDNUM:
                        xPath = XPATH_RUNSTATUS_CURRENTEFIELD;
                        break;
                    case RUNSTATUS_ELEMENT.DOANALYSIS_PARTICLECOUNT:
                        xPath = XPATH_RUNSTATUS_PARTICLECOUNT;
                        break;
                }

                XmlNodeList rsAnalysisList = xDoc?.SelectNodes(xPath);
                if (rsAnalysisList != null && analysisIndex + 1 <= rsAnalysisList.Count)
                {
                    try
                    {
                        rsAnalysisList[analysisIndex].InnerText = val.ToString();
                        SaveXML(xmlFile, xDoc, 0);
                    }
                    catch
                    {
                        _log.LogError("Failure in RunStatusXml in UpdateRunStatusElement!!!");
                    }
                }
            }
            runStatusMutex.ReleaseMutex();
        }

        /// <summary>
        /// Applies several writes under one load and one save. The target node comes from vals, not
        /// from analysisIndexes. Entries other than the fourth go to node number vals[3]
        /// (one-based) on their element's path, and the fourth entry writes vals[3] minus one to
        /// the first node on its path. With vals {7, 150, 9, 3}, entries 0 to 2 set the third node
        /// of their paths and entry 3 writes 2. With fewer than four vals, every write throws and
        /// is logged. An ActiveAnalysis entry overwrites the caller's analysisIndexes entry with 0.
        /// </summary>
        public static void UpdateRunStatusElements(string xmlFile, List<RUNSTATUS_ELEMENT> elements,
            List<int> analysisIndexes, List<int> vals)
        {
            runStatusMutex.WaitOne();
            if (File.Exists(xmlFile))
            {
                // OpenXML signals failure by returning null rather than throwing, so this catch
                // seldom runs; a null document leaves every entry unwritten.
                XmlDocument xDoc = null;
                try
                {
                    xDoc = OpenXML(xmlFile, 0);
                }
                catch
                {
                    Console.WriteLine("Couldn't Open Run Status");
                    runStatusMutex.ReleaseMutex();
                    return;
                }

                string xPath = "";

                for(int i = 0; i < elements.Count; i++)
                {
                    switch (elements[i])
                    {
                        case RUNSTATUS_ELEMENT.DOANALYSISSET_ACTIVEANALYSIS:
                            xPath = XPATH_RUNSTATUS_ACTIVEANALYSIS;
                            // no list here
                            analysisIndexes[i] = 0;
                            break;
                        case RUNSTATUS_ELEMENT.DOANALYSIS_STATUS:
                            xPath = XPATH_RUNSTATUS_STATUS;
                            break;
                        case RUNSTATUS_ELEMENT.DOANALYSIS_CURRENTFIELD:
                            xPath = XPATH_RUNSTATUS_CURRENTFIELD;
                            break;
                        case RUNSTATUS_ELEMENT.DOANALYSIS_CURRENTEFIELDNUM:
                            xPath = XPATH_RUNSTATUS_CURRENTEFIELD;
                            break;
                        case RUNSTATUS_ELEMENT.DOANALYSIS_PARTICLECOUNT:
                            xPath = XPATH_RUNSTATUS_PARTICLECOUNT;
                            break;
                    }

                    XmlNodeList rsAnalysisList = xDoc?.SelectNodes(xPath);
                    if (rsAnalysisList != null)
                    {
                        try
                        {
                            // check for special case for run status
                            if (i != 3)
                            {
                                // normal
                                rsAnalysisList[vals[3] - 1].InnerText = vals[i].ToString();
                            }
                            else
                            {
                                // special case
                                rsAnalysisList[0].InnerText = (vals[i] - 1).ToString();
                            }
                        }
                        catch
                        {
                            _log.LogError("Failure in RunStatusXml in UpdateRunStatusElements!!!");
                        }
                    }
                }
                SaveXML(xmlFile, xDoc, 0);
            }
            runStatusMutex.ReleaseMutex();
        }

        /// <summary>
        /// Counts the Analysis nodes in the AFA configuration file. A missing file, or a read that
        /// throws, including on a document OpenXML couldn't load, gives 0. An AFA file that loads
        /// with no Analysis nodes gives NumRuns.
        /// </summary>
        private static int GetAFATemplateRunCount(string xmlFile)
        {
            int runCount = 0;
            runStatusMutex.WaitOne();
            if (File.Exists(xmlFile))
            {
                try
                {
                    XmlDocument xDoc = OpenXML(xmlFile, 0);
                    XmlNodeList afaAnalysisList = xDoc.SelectNodes(XPATH_AFA_ANALYSES);
                    runCount = afaAnalysisList.Count;

                    if (runCount == 0)
                        runCount = RunStatusXml.NumRuns;
                }
                catch
                {
                    _log.LogError("Failure in RunStatusXml in GetAFATemplateRunCount!!!");
                }
            }

            runStatusMutex.ReleaseMutex();
            return runCount;
        }
    }
}
