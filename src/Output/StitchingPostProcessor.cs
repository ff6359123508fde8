/*
 * Turns stitch records into finished particles after a run, classifies and saves them, then closes
 * the run's output. Execute hands each record to a CFAParticleStitcher that receives this object
 * as its classification factory, so CreateForStitch supplies the morphology classification and,
 * when EDS is on, the EDS classification for each particle. Each stitched particle then has its
 * tokens adjusted, takes its save option and class name from the rule its match token points to,
 * and is saved and counted in that class. After the loop the output is ended, the stitching folder
 * removed and per-class counts written to the run progress file, and an external report program
 * may be started.
 */
using Aspex.Engine.AFA;
using Aspex.Engine.AFA.Eds;
using Aspex.Engine.AFA.Stitching;
using Aspex.Internal.AFA;
using Aspex.Internal.EDS;
using Aspex.RuleEngine;
using RAFA.Properties;
using ThermoScientific.AFA;
using ThermoScientific.AFA.DataTypes;
using ThermoScientific.AFA.Enums;
using ThermoScientific.AFA.Particle;
using ThermoScientific.Chemistry;
using ThermoScientific.EDS;
using ThermoScientific.EDS.Quant;
using ThermoScientific.EDS.Vector;
using ThermoScientific.Localization;
using ThermoScientific.Logging;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using Microsoft.Extensions.Logging;
using ThermoScientific.Utils;
using AStitchedAfaParticle = Aspex.Internal.AFA.StitchedAfaParticle;

namespace RAFA.Output
{
    public class StitchingPostProcessor : IStitchClassificationFactory
    {
        private readonly Microsoft.Extensions.Logging.ILogger _log = LoggerManager.Create<StitchingPostProcessor>();

        private const bool DeleteStitchingDirectory = true;
        /// <summary>
        /// Records are stitched in list order, and their count is the total shown in progress log
        /// lines.
        /// </summary>
        private readonly IList<StitchRecord<CFAFragmentRecord>> _stitches;
        private readonly StitchingDataSource _stitchingDataSource;
        private readonly AnalysisParticleOutput _particleOutput;
        private readonly ProgressFileManager _progressFileManager;
        private readonly RunProgressFile _runProgressFile;
        /// <summary>
        /// Gates every EDS setting below: when false, the constructor leaves the vector file, rule
        /// file and quantification settings at their defaults, and CreateForStitch skips EDS setup.
        /// </summary>
        private readonly bool _doEds;
        private readonly ZrrRuleEngine _morphologyRuleFile;
        private readonly VectorFile _edsVectorFile;
        private readonly ZrrRuleEngine _classificationRuleFile;
        private readonly SpectrumQuantificationWrapper _spectrumQuantification;
        private readonly ulong _minimumEdsCounts;
        private readonly SpectrumQuantificationType _spectrumQuantificationType;
        private readonly LimitedCorrectionType _quantificationCorrectionType;
        private readonly EDSResultFormatEnum _edsFormat;
        private readonly double _elementThreshold;
        /// <summary>
        /// Indexed by each particle's classification-match token to find the rule that decides its
        /// class and save option.
        /// </summary>
        private readonly ZrrRule[] _rules;
        private readonly double _magnification;
        private readonly int _numEFields;
        private readonly int _edsRasterMode;
        private readonly double _pixelSize;
        private readonly DPerpStyle _dPerpStyle;
        private DetectorSurfaceArea _surfaceArea;
        private readonly bool _enableFeretMax;
        private readonly string _runName;
        private readonly int _ID;
        private readonly string _stubName;
        private string _runFolderName;
        private readonly bool _generateReport;
        private RafaRecipe _recipe;
        private ReportDescription _report;
        private readonly List<ParticleClass> _analysisClasses;

        /// <summary>
        /// Starts at the count passed to the constructor and rises once per stitched particle, so
        /// new particles are numbered after those already counted; for example, a start of 10
        /// numbers the first stitched particle 11.
        /// </summary>
        public int ParticleCount { get; private set; }

        public ChemicalElement[] ClassifiedElements
        {
            // The vector file is stored only when EDS is enabled, so this property relies on doEds
            // having been true.
            get { return _edsVectorFile.Elements.ToArray(); }
        }

        /// <summary>
        /// Built once per process; if ProgramData is not defined, ExpandEnvironmentVariables leaves
        /// the %ProgramData% text in the path unchanged.
        /// </summary>
        private static readonly string CONFIG_FILE =
            System.Environment.ExpandEnvironmentVariables("%ProgramData%") +
            @"\Aspex\AFAReportManager\AFAReportManager.config";

        /// <summary>
        /// Only stores its arguments; nothing runs until Execute. The EDS arguments are kept, and a
        /// new SpectrumQuantificationWrapper is made, only when doEds is true, so otherwise they
        /// are ignored.
        /// </summary>
        public StitchingPostProcessor(IList<StitchRecord<CFAFragmentRecord>> stitches,
                                      StitchingDataSource stitchingDataSource,
                                      AnalysisParticleOutput particleOutput,
                                      ProgressFileManager progressFileManager,
                                      RunProgressFile runProgressFile,
                                      bool doEds,
                                      ZrrRuleEngine morphologyFile,
                                      VectorFile vectorFile,
                                      ZrrRuleEngine ruleFile,
                                      ulong minimumEdsCounts,
                                      SpectrumQuantificationType spectrumQuantificationType,
                                      LimitedCorrectionType quantificationCorrectionType,
                                      EDSResultFormatEnum edsFormat,
                                      double elementThreshold,
                                      ZrrRule[] rules,
                                      double magnification,
                                      int numEFields,
                                      int edsRasterMode,
                                      double pixelSize,
                                      DPerpStyle dPerpStyle,
                                      int particleCount,
                                      List<ParticleClass> analysisClasses,
                                      DetectorSurfaceArea surfaceArea,
                                      bool enableFeretMax,
                                      string runName,
                                      int iD,
                                      string stubName,
                                      string folderName,
                                      bool report,
                                      RafaRecipe rec,
                                      ReportDescription reportDesc)
        {
            _runFolderName = folderName;
            _stubName = stubName;
            _runName = runName;
            _report = reportDesc;
            _ID = iD;
            _recipe = rec;
            _generateReport = report;
            _stitches = stitches;
            _stitchingDataSource = stitchingDataSource;
            _particleOutput = particleOutput;
            _progressFileManager = progressFileManager;
            _runProgressFile = runProgressFile;
            _enableFeretMax = enableFeretMax;

            _doEds = doEds;
            _surfaceArea = surfaceArea;

            _morphologyRuleFile = morphologyFile;

            if (_doEds)
            {
                _edsVectorFile = vectorFile;
                _classificationRuleFile = ruleFile;
                _spectrumQuantification = new SpectrumQuantificationWrapper();
                _minimumEdsCounts = minimumEdsCounts;
                _spectrumQuantificationType = spectrumQuantificationType;
                _quantificationCorrectionType = quantificationCorrectionType;
                _edsFormat = edsFormat;
                _elementThreshold = elementThreshold;
            }

            _rules = rules;


            _magnification = magnification;
            _numEFields = numEFields;
            _edsRasterMode = edsRasterMode;
            _pixelSize = pixelSize;
            _dPerpStyle = dPerpStyle;

            ParticleCount = particleCount;

            _analysisClasses = analysisClasses;

            
        }

        public void Execute()
        {
            _log.LogInformation(
                new LocalizedString(Resources.ResourceManager.GetLocalizatedString("StitchingPostProcessor_PostProcessStart"),
                                    _stitchingDataSource.AnalysisName,
                                    _stitchingDataSource.RunName));

            // The int raster mode is cast to CfaRasterMode without a range check, and this object
            // is passed in as the stitcher's classification factory.
            var particleStitcher =
                new CFAParticleStitcher(this,
                                        _stitchingDataSource,
                                        _pixelSize,
                                        _dPerpStyle,
                                        (CfaRasterMode)_edsRasterMode,
                                        _enableFeretMax);

            // The total counts stitch records, not particles, and current is one-based, so log
            // lines read like 3 of 40 even when some records yield no particle.
            int totalParticles = _stitches.Count;
            int current = 0;
            foreach (var stitch in _stitches)
            {
                ++current;
                try
                {
                    AStitchedAfaParticle particle = particleStitcher.StitchParticle(stitch);
                    // A null result is skipped silently: no count, no save and no log line.
                    if (particle != null)
                    {
                        HandleStitchedParticle(particle);
                        _log.LogInformation(new LocalizedString(
                                                Resources.ResourceManager.GetLocalizatedString("StitchingPostProcessor_ParticleStitched"),
                                                _stitchingDataSource.AnalysisName,
                                                _stitchingDataSource.RunName,
                                                current,
                                                totalParticles));
                    }
                }
                catch (System.Exception e)
                {
                    // A failure on one record is logged with its position and the loop goes on to
                    // the next record; if HandleStitchedParticle threw after raising
                    // ParticleCount, that count stays raised.
                    _log.LogError(e, new LocalizedString(Resources.ResourceManager.GetLocalizatedString("StitchingPostProcessor_ParticleProblem"),
                                                         _stitchingDataSource.AnalysisName,
                                                         _stitchingDataSource.RunName,
                                                         current,
                                                         totalParticles,
                                                         e.Message));
                }
            }

            // These closing steps share one try, so the first one that throws skips all later ones
            // and only a warning is logged; for example, a failed folder delete means the class
            // counts are never written.
            try
            {
                _particleOutput.Ended();
                _stitchingDataSource.DeleteStitchingDirectory();

                // Select is deferred, so the counts are read and converted only when
                // SetAnalyzedClasses enumerates the sequence, after every particle has been
                // classified.
                IEnumerable<RunProgressFile.RuleStruct> classesStructEnum =
                    _analysisClasses.Select(ind =>
                                                new RunProgressFile.RuleStruct
                                                {
                                                    ruleName = ind.ClassName,
                                                    particleCount = System.Convert.ToUInt32(ind.Classified)
                                                }
                        );

                // The class counts are handed to the progress file before Update, which is the
                // last of the closing steps.
                _runProgressFile.SetAnalyzedClasses(classesStructEnum);
                _progressFileManager.Update();

                _log.LogInformation(
                    new LocalizedString(Resources.ResourceManager.GetLocalizatedString("StitchingPostProcessor_PostProcessFinish"),
                                        _stitchingDataSource.AnalysisName,
                                        _stitchingDataSource.RunName));
            }
            catch (System.Exception e)
            {
                _log.LogWarning(e, new LocalizedString(Resources.ResourceManager.GetLocalizatedString("StitchingPostProcessor_Warning"),
                                                       _stitchingDataSource.AnalysisName,
                                                       _stitchingDataSource.RunName,
                                                       e.Message));
            }

            // The report is attempted even when the closing steps above failed.
            if (_generateReport)
            {
                AutoGenerateReport(_recipe, _report);
            }
        }

        private void HandleStitchedParticle(AStitchedAfaParticle particle)
        {
            // Raised before saving, so the number given to SaveStitchedParticle is this particle's
            // one-based position after any earlier count.
            ParticleCount++;

            TokenValueMap newTokenValueMap = particle.Map;
            UpdateParticleTokens(newTokenValueMap);

            // The match token is a float, so the cast truncates it to a rule index; ElementAt
            // throws ArgumentOutOfRangeException when that index lies outside _rules.
            int match = (int)particle.Map[ApaTokens.ApaClassificationRuleMatch];
            ZrrRule classifiedRule = _rules.ElementAt(match);
            // The save option enum is stored in the float-valued map through an int cast.
            newTokenValueMap[ApaTokens.ApaAnalysisMatchRuleSaveParticleOption] =
                (float)(int)classifiedRule.ParticleSaveOption;

            particle.PAction = classifiedRule.ParticleSaveOption;
            particle.Class = classifiedRule.RuleName;
            particle.ShouldSaveImage = classifiedRule.ParticleSaveOption.IsSaveImageAction();

            var particleClass =
                _analysisClasses.FirstOrDefault(x => x.ClassName == classifiedRule.RuleName);

            // A rule whose name matches no class throws here; the catch in Execute logs it, and
            // the particle is neither saved nor counted in a class.
            if (particleClass == null)
            {
                throw new System.InvalidOperationException("Couldn't find rule file class.");
            }

            // Thins saved images per class, with k = Classified + 1 as this particle's position in
            // its class. The first SaveFirst particles keep their images, and after that only
            // every SaveEvery-th one does. With SaveFirst 5 and SaveEvery 3, positions 1 to 5, 8,
            // 11 and 14 save images, while 6, 7, 9 and 10 do not. A SaveEvery of 0 or less turns
            // thinning off.
            if (particle.ShouldSaveImage &&
                classifiedRule.SaveEvery > 0 &&
                particleClass.Classified + 1 > classifiedRule.SaveFirst &&
                ((particleClass.Classified + 1 - classifiedRule.SaveFirst) % classifiedRule.SaveEvery) != 0)
            {
                particle.ShouldSaveImage = false;
            }

            // Saving comes before the class count rises, so the thinning check above sees only
            // earlier particles of the class.
            _particleOutput.SaveStitchedParticle(particle, ParticleCount);

            particleClass.Classified++;
        }

        /// <summary>
        /// Sets tokens on the given map: mass and density become 0, the species weight is floored,
        /// per-species atomic numbers and weights are filled for up to four slots, and the field
        /// magnification and FastEDS maximum are set.
        /// </summary>
        private void UpdateParticleTokens(TokenValueMap newTokenValueMap)
        {
            newTokenValueMap[ApaTokens.ApaParticleMass] = 0;
            newTokenValueMap[ApaTokens.ApaParticleDensity] = 0;
            if (newTokenValueMap.HasToken(ApaTokens.ApaEdsSpecies_Weight))
            {
                newTokenValueMap[ApaTokens.ApaEdsSpecies_Weight] =
                    (float)System.Math.Floor(newTokenValueMap[ApaTokens.ApaEdsSpecies_Weight]);
            }

            if (newTokenValueMap.HasToken(ApaTokens.ApaEdsSpecies_Atomic) &&
                newTokenValueMap.HasToken(ApaTokens.ApaEdsSpecies_AtomicPercent))
            {
                // The float is passed through NumberByteConverter.FloatBytesToInt before
                // Helper4et.GetAtomicNumbers, and at most the first four entries of the result are
                // used.
                int[] atoms =
                    Helper4et.GetAtomicNumbers(
                        NumberByteConverter.FloatBytesToInt(newTokenValueMap[
                                                                ApaTokens.ApaEdsSpecies_Atomic]));
                float atPercentTotal = newTokenValueMap[ApaTokens.ApaEdsSpecies_AtomicPercent];
                // Indices above 3 have no case and are ignored, so at most four species get slots.
                foreach (var atom in atoms.WithIndex())
                {
                    int index = atom.Index;
                    int value = atom.Value;

                    // Each slot is filled only when its WT_Percent token exists, and its weight is
                    // floor(wtPercent / 100 × atPercentTotal); a weight percent of 25 with a total
                    // of 90 gives floor(22.5) = 22.
                    switch (index)
                    {
                        case 0:
                            if (newTokenValueMap.HasToken(ApaTokens.ApaEdsWT_Percent0))
                            {
                                newTokenValueMap[ApaTokens.ApaEdsSpecies_Atomic0] = value;

                                float wtPercent = newTokenValueMap[ApaTokens.ApaEdsWT_Percent0];
                                newTokenValueMap[ApaTokens.ApaEdsSpecies_Weight0] =
                                    (float)System.Math.Floor((wtPercent / 100f) * atPercentTotal);
                            }

                            break;
                        case 1:
                            if (newTokenValueMap.HasToken(ApaTokens.ApaEdsWT_Percent1))
                            {
                                newTokenValueMap[ApaTokens.ApaEdsSpecies_Atomic1] = value;

                                float wtPercent = newTokenValueMap[ApaTokens.ApaEdsWT_Percent1];
                                newTokenValueMap[ApaTokens.ApaEdsSpecies_Weight1] =
                                    (float)System.Math.Floor((wtPercent / 100f) * atPercentTotal);
                            }

                            break;
                        case 2:
                            if (newTokenValueMap.HasToken(ApaTokens.ApaEdsWT_Percent2))
                            {
                                newTokenValueMap[ApaTokens.ApaEdsSpecies_Atomic2] = value;

                                float wtPercent = newTokenValueMap[ApaTokens.ApaEdsWT_Percent2];
                                newTokenValueMap[ApaTokens.ApaEdsSpecies_Weight2] =
                                    (float)System.Math.Floor((wtPercent / 100f) * atPercentTotal);
                            }

                            break;
                        case 3:
                            if (newTokenValueMap.HasToken(ApaTokens.ApaEdsWT_Percent3))
                            {
                                newTokenValueMap[ApaTokens.ApaEdsSpecies_Atomic3] = value;

                                float wtPercent = newTokenValueMap[ApaTokens.ApaEdsWT_Percent3];
                                newTokenValueMap[ApaTokens.ApaEdsSpecies_Weight3] =
                                    (float)System.Math.Floor((wtPercent / 100f) * atPercentTotal);
                            }

                            break;
                    }
                }
            }

            // The product is rounded to the nearest whole number, so 250.4 × 4 = 1001.6 gives
            // 1002; Math.Round sends exact halves to the even neighbour, so 2.5 becomes 2.
            newTokenValueMap[ApaTokens.ApaFieldTotalMagnification] = (float)System.Math.Round(_magnification * _numEFields);
            newTokenValueMap[ApaTokens.ApaFastEDSMaxInt] = 0;
        }

        /// <summary>
        /// Finds PerceptionReporter.exe beside the running assembly, builds a free output file name
        /// under an AutoReports folder for each format the report asks for, and starts the program
        /// without waiting for it.
        /// </summary>
        private void AutoGenerateReport(RafaRecipe recipe, ReportDescription currentReport)
        {
            string arguments = "";
            string PDFreportPath = "";
            string XLSreportPath = "";

            string RepGenPath =
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) +
                "\\PerceptionReporter.exe";

            // A missing program is logged and stops here, before the null report check, so the
            // error is logged even when no report was asked for.
            if (!File.Exists(RepGenPath))
            {
                _log.LogError("Error generating report!!");
                return;
            }

            if (currentReport == null)
            {
                return;
            }

            // The -r argument uses the run progress file's base directory, while the output
            // folders below are built from RAFAPlugin.CurrentRunDirectory.
            string currentRunDirectory = _runProgressFile.AFACurrentRunBaseDirectory;

            // Only whether the PDF path is set matters; its value is not used, and the file goes
            // under AutoReports instead.
            if (currentReport.PathToPDFReport != null && !currentReport.PathToPDFReport.Equals(""))
            {
                // Replace changes every occurrence of AFAData, so D:\AFAData\Run1 becomes
                // D:\AFAData\AutoReports\Run1; CreateDirectory does nothing if the folder already
                // exists.
                PDFreportPath =
                    RAFAPlugin.CurrentRunDirectory.Replace("AFAData", "AFAData\\AutoReports");
                System.IO.Directory.CreateDirectory(PDFreportPath);
                PDFreportPath += "\\report";
                // Picks the first free name: report.pdf, then report1.pdf, report2.pdf and so on;
                // with report.pdf and report1.pdf present, the result is report2.pdf.
                int i = 1;
                if (File.Exists(PDFreportPath + ".pdf"))
                {
                    for (; File.Exists(PDFreportPath + i + ".pdf"); i++) ;
                    PDFreportPath += i + ".pdf";
                }
                else
                {
                    PDFreportPath += ".pdf";
                }
            }

            // Built the same way as the PDF path, with .xls names.
            if (currentReport.PathToExcelReport != null && !currentReport.PathToExcelReport.Equals(""))
            {
                XLSreportPath =
                    RAFAPlugin.CurrentRunDirectory.Replace("AFAData", "AFAData\\AutoReports");
                System.IO.Directory.CreateDirectory(XLSreportPath);
                XLSreportPath += "\\report";
                int j = 1;
                if (File.Exists(XLSreportPath + ".xls"))
                {
                    for (; File.Exists(XLSreportPath + j + ".xls"); j++) ;
                    XLSreportPath += j + ".xls";
                }
                else
                {
                    XLSreportPath += ".xls";
                }
            }

            // The arguments hold the template, the run folder and whichever output paths were set;
            // if neither path was set they stay empty, and the program is still started with no
            // arguments.
            if (XLSreportPath != "" && PDFreportPath != "")
            {
                arguments = string.Format(
                    "-t \"{0}\" -r \"{1}\" -xls \"{2}\" -pdf \"{3}\" -ag \"true\" -awg \"false\"",
                    currentReport.TemplateToApply,
                    currentRunDirectory,
                    XLSreportPath,
                    PDFreportPath);
            }
            else if (PDFreportPath != "")
            {
                arguments =
                    string.Format(
                        "-t \"{0}\" -r \"{1}\" -pdf \"{2}\" -ag \"true\" -awg \"false\"",
                        currentReport.TemplateToApply,
                        currentRunDirectory,
                        PDFreportPath);
            }
            else if (XLSreportPath != "")
            {
                arguments =
                    string.Format(
                        "-t \"{0}\" -r \"{1}\" -xls \"{2}\" -ag \"true\" -awg \"false\"",
                        currentReport.TemplateToApply,
                        currentRunDirectory,
                        XLSreportPath);
            }

            System.Diagnostics.Process process = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    FileName = RepGenPath,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Arguments = arguments,
                },
            };
            // Dispose right after Start only releases this process handle; the report program
            // keeps running, and its result and exit code are never checked.
            process.Start();
            process.Dispose();
        }

        /// <summary>
        /// Builds a new classification for each token map it is given, always with the morphology
        /// rule file and with EDS setup only when EDS is on, using the settings stored by the
        /// constructor.
        /// </summary>
        public RuntimeStitchClassification CreateForStitch(TokenValueMap particleTvm)
        {
            var stitchClassification =
                new RuntimeStitchClassification(_morphologyRuleFile, particleTvm);

            if (_doEds)
            {
                stitchClassification.SetupEdsParameters(_surfaceArea,
                                                        _edsVectorFile,
                                                        _classificationRuleFile,
                                                        _spectrumQuantification,
                                                        _minimumEdsCounts,
                                                        _spectrumQuantificationType,
                                                        _quantificationCorrectionType,
                                                        _edsFormat,
                                                        _elementThreshold);
            }

            return stitchClassification;
        }
    }
}
