/*
 * Runs one stub's feature analysis as an asynchronous task and keeps the settings and issue checks
 * it needs. Start launches Analyze, which sets the magnification, lays out the fields, opens the
 * run's records and restores what a resumed run had done, then hands control to AnalyzeFields. For
 * each field the loop makes a cancellation token linked to the stop and duration tokens and awaits
 * the field engine; meanwhile OnParticle counts particles and queues their output in _fieldOutput,
 * and WatchBeam records a beam fault, both under _particleLock. The queued output is run only for
 * a field that ended without a fault, and Finish detaches the event handlers before it stitches
 * the edge fragments. Pause, Resume and Stop act only through the _resume and _stop tokens, so the
 * loop itself decides how the run ends.
 */
namespace RAFA.Tasks
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using Aspex.Engine.AFA.Stitching;
    using Aspex.Internal;
    using Aspex.Internal.AFA;
    using Aspex.Internal.SDK;
    using Aspex.Internal.SDK.VirtualDevices;
    using Aspex.RuleEngine;
    using Microsoft.Extensions.Logging;
    using RAFA.Output;
    using ThermoScientific.AFA.DataTypes;
    using ThermoScientific.AFA.Particle;
    using ThermoScientific.EDS;
    using ThermoScientific.EDS.Quant;
    using ThermoScientific.EDS.Vector;
    using ThermoScientific.File.Stage;
    using ThermoScientific.Image;
    using ThermoScientific.Localization;
    using ThermoScientific.RAFA.Enums;
    using ThermoScientific.Utils.Geometry;
    using static RAFA.Properties.Resources;

    /// <summary>
    /// A feature analysis of one stub: the settings a recipe keeps for it and the issues they raise, and its run. The run
    /// lays the stub out in fields, analyses them one after another with the engine CreateAnalysisInstance gives, takes
    /// the particles the plug-in reports, and ends at the last field or at its limits; particles cut by field edges are
    /// stitched when it ends. Its records go to the run's progress record, run status and particle file.
    /// </summary>
    public abstract class AnalyzeStagePointTaskBase : Task2, ThermoScientific.RAFA.ITask, ITaskWithFiles
    {
        /// <summary>
        /// _stubName starts null, which IsSet treats as unset; the file names start empty, so the
        /// same check reports them as not set.
        /// </summary>
        private string _stubName, _morphologyFileName = string.Empty, _vectorFileName = string.Empty, _classRuleFileName = string.Empty;
        /// <summary>
        /// A null checksum means none is on record, and CheckFile then skips the comparison.
        /// </summary>
        private string _morphologyFileChecksum, _vectorFileChecksum, _classRuleFileChecksum;
        private bool _stopOnFailure, _useMagnification = true, _adjustableOverscan, _shouldAcceptLargeParticles, _collectEDS, _enableFeretMax;
        /// <summary>
        /// Defaults: fields 1000 wide, a 60-minute run, and EDS acquisitions of 1 to 5 seconds.
        /// </summary>
        private double _afaFieldSize = 1000, _guardBand, _maxDuration = 60, _elementThreshold = 0.5, _minEDS = 1, _maxEDS = 5;
        private int _magnification = 100, _searchDimensions = 512, _searchQuality = 1, _measureQuality = 4, _maxFields = 100, _maxParticles = 1000, _maxParticlesPerEField = 100;
        private int _edsResultFormat, _minEDSCounts = 1000, _targetCounts = 10000, _rasterMode, _brightness = -1, _contrast = -1, _analysisGroupId = -1;
        private uint _dPerpStyle;
        private float _stageImageQuality = 1, _fBrightness, _fContrast;
        /// <summary>
        /// The default band 128 to 255 passes IsGreyBand.
        /// </summary>
        private Threshold _searchThreshold = new Threshold(128, 255), _measureThreshold = new Threshold(128, 255);
        private RunFolderNaming _runFolderNaming;
        private TaskStyle _style;

        public abstract LocalizedString LocalizedName { get; }

        /// <summary>The field layouts a task offers.</summary>
        public ObservableCollection<string> EFieldEnums { get; protected set; }

        /// <summary>
        /// Must be a key of the plug-in's stage-file stubs; Analyze fails the run otherwise.
        /// </summary>
        [PropertyData] public string StubName { get => _stubName; set => Set(ref _stubName, value); }
        [PropertyData] public bool StopOnFailure { get => _stopOnFailure; set => Set(ref _stopOnFailure, value); }
        [PropertyData] public bool UseMagnification { get => _useMagnification; set => Set(ref _useMagnification, value); }
        /// <summary>
        /// Used for the analysis magnification only when UseMagnification is on; otherwise that
        /// magnification is derived from AfaFieldSize.
        /// </summary>
        [PropertyData] public int Magnification { get => _magnification; set => Set(ref _magnification, value); }
        /// <summary>Width of a stage field in micrometres, used when UseMagnification is off.</summary>
        [PropertyData] public double AfaFieldSize { get => _afaFieldSize; set => Set(ref _afaFieldSize, value); }
        /// <summary>
        /// When set, fields are laid out by AfaFieldSize even if UseMagnification is on.
        /// </summary>
        [PropertyData] public bool AdjustableOverscan { get => _adjustableOverscan; set => Set(ref _adjustableOverscan, value); }
        /// <summary>
        /// Pixels across a field: it sets the pixel size and the edge test that makes a particle a
        /// fragment.
        /// </summary>
        [PropertyData] public int SearchDimensions { get => _searchDimensions; set => Set(ref _searchDimensions, value); }
        [PropertyData] public int SearchQuality { get => _searchQuality; set => Set(ref _searchQuality, value); }
        [PropertyData] public int MeasureQuality { get => _measureQuality; set => Set(ref _measureQuality, value); }
        [PropertyData] public float StageImageQuality { get => _stageImageQuality; set => Set(ref _stageImageQuality, value); }
        [PropertyData] public Threshold SearchThreshold { get => _searchThreshold; set => Set(ref _searchThreshold, value); }
        [PropertyData] public Threshold MeasureThreshold { get => _measureThreshold; set => Set(ref _measureThreshold, value); }
        [PropertyData] public string MorphologyFileName { get => _morphologyFileName; set => Set(ref _morphologyFileName, value); }
        [PropertyData] public string MorphologyFileChecksum { get => _morphologyFileChecksum; set => Set(ref _morphologyFileChecksum, value); }
        /// <summary>Guard band in percent of the field width on each side.</summary>
        [PropertyData] public double GuardBand { get => _guardBand; set => Set(ref _guardBand, value); }
        [PropertyData] public bool ShouldAcceptLargeParticles { get => _shouldAcceptLargeParticles; set => Set(ref _shouldAcceptLargeParticles, value); }
        /// <summary>
        /// MaxFields and MaxParticles are checked before each field; MaxParticles and
        /// MaxParticlesPerEField also end the current field as particles arrive.
        /// </summary>
        [PropertyData] public int MaxFields { get => _maxFields; set => Set(ref _maxFields, value); }
        [PropertyData] public int MaxParticles { get => _maxParticles; set => Set(ref _maxParticles, value); }
        [PropertyData] public int MaxParticlesPerEField { get => _maxParticlesPerEField; set => Set(ref _maxParticlesPerEField, value); }
        /// <summary>Longest run in minutes.</summary>
        [PropertyData] public double MaxDuration { get => _maxDuration; set => Set(ref _maxDuration, value); }
        [PropertyData] public bool CollectEDS { get => _collectEDS; set => Set(ref _collectEDS, value); }
        [PropertyData] public string VectorFileName { get => _vectorFileName; set => Set(ref _vectorFileName, value); }
        [PropertyData] public string VectorFileChecksum { get => _vectorFileChecksum; set => Set(ref _vectorFileChecksum, value); }
        [PropertyData] public string ClassRuleFileName { get => _classRuleFileName; set => Set(ref _classRuleFileName, value); }
        [PropertyData] public string ClassRuleFileChecksum { get => _classRuleFileChecksum; set => Set(ref _classRuleFileChecksum, value); }
        /// <summary>
        /// Cast to the EDS result format enumeration when the run is stitched.
        /// </summary>
        [PropertyData] public int EDSResultFormat { get => _edsResultFormat; set => Set(ref _edsResultFormat, value); }
        [PropertyData] public double ElementThreshold { get => _elementThreshold; set => Set(ref _elementThreshold, value); }
        /// <summary>Shortest and longest EDS acquisition in seconds.</summary>
        [PropertyData] public double MinEDS { get => _minEDS; set => Set(ref _minEDS, value); }
        [PropertyData] public double MaxEDS { get => _maxEDS; set => Set(ref _maxEDS, value); }
        [PropertyData] public int MinEDSCounts { get => _minEDSCounts; set => Set(ref _minEDSCounts, value); }
        [PropertyData] public int TargetCounts { get => _targetCounts; set => Set(ref _targetCounts, value); }
        [PropertyData] public int RasterMode { get => _rasterMode; set => Set(ref _rasterMode, value); }
        /// <summary>
        /// Cast to the DPerp style enumeration when the run is stitched.
        /// </summary>
        [PropertyData] public uint DPerpStyle { get => _dPerpStyle; set => Set(ref _dPerpStyle, value); }
        [PropertyData] public bool EnableFeretMax { get => _enableFeretMax; set => Set(ref _enableFeretMax, value); }
        /// <summary>-1 in Brightness and Contrast keeps the detector's own setting.</summary>
        [PropertyData] public int Brightness { get => _brightness; set => Set(ref _brightness, value); }
        [PropertyData] public int Contrast { get => _contrast; set => Set(ref _contrast, value); }
        [PropertyData] public float FBrightness { get => _fBrightness; set => Set(ref _fBrightness, value); }
        [PropertyData] public float FContrast { get => _fContrast; set => Set(ref _fContrast, value); }
        /// <summary>-1 when the task belongs to no analysis group.</summary>
        [PropertyData] public int AnalysisGroupId { get => _analysisGroupId; set => Set(ref _analysisGroupId, value); }
        [PropertyData] public RunFolderNaming RunFolderNaming { get => _runFolderNaming; set => Set(ref _runFolderNaming, value); }

        /// <summary>The Set...FileName methods keep the file's checksum, so a later change to the file is reported.</summary>
        public void SetMorphologyFileName(string fileName)
        {
            // The checksum is stored first, so when the name's change notification goes out both
            // already hold the new file; a missing file stores a null checksum.
            MorphologyFileChecksum = Checksum(fileName);
            MorphologyFileName = fileName;
        }

        public void SetEDSVectorFileName(string fileName)
        {
            VectorFileChecksum = Checksum(fileName);
            VectorFileName = fileName;
        }

        public void SetClassRuleFileName(string fileName)
        {
            ClassRuleFileChecksum = Checksum(fileName);
            ClassRuleFileName = fileName;
        }

        /// <summary>
        /// Lists only the names that are set, in morphology, vector and rule order, including the
        /// vector and rule files when CollectEDS is off.
        /// </summary>
        public IEnumerable<string> Files => new[] { MorphologyFileName, VectorFileName, ClassRuleFileName }.Where(IsSet);

        protected override void GetIssues(IssuesCollection issues)
        {
            // Each failed check adds one issue, most of them against the property to blame.
            if (!IsSet(StubName))
                issues.Add(nameof(StubName), Task_IssueStubNotSelected);
            if (Style != TaskStyle.Run)
                issues.Add(AnalyzeStagePointTaskBase_IssueDataRunsSectionOnly);
            // The morphology file is always required; the vector and rule files only when EDS is
            // collected.
            CheckFile(issues, nameof(MorphologyFileName), MorphologyFileName, MorphologyFileChecksum, AnalyzeStagePointTaskBase_IssueMorphologyFileNotSet, AnalyzeStagePointTaskBase_IssueMorphologyRuleNotFound, AnalyzeStagePointTaskBase_IssueMorphologyFileDifferent);
            if (CollectEDS)
            {
                CheckFile(issues, nameof(VectorFileName), VectorFileName, VectorFileChecksum, AnalyzeStagePointTaskBase_IssueVectorFileNotSet, AnalyzeStagePointTaskBase_IssueVectorFileNotFound, AnalyzeStagePointTaskBase_IssueVectorFileDifferent);
                CheckFile(issues, nameof(ClassRuleFileName), ClassRuleFileName, ClassRuleFileChecksum, AnalyzeStagePointTaskBase_IssueClassificationFileNotSet, AnalyzeStagePointTaskBase_IssueClassificationFileNotFound, AnalyzeStagePointTaskBase_IssueClassificationFileDifferent);
            }
            if (!IsGreyBand(SearchThreshold))
                issues.Add(nameof(SearchThreshold), AnalyzeStagePointTaskBase_IssueSearchThresholdInvalid);
            if (!IsGreyBand(MeasureThreshold))
                issues.Add(nameof(MeasureThreshold), AnalyzeStagePointTaskBase_IssueMeasureThresholdInvalid);
            // Guard bands of half the field or more on each side leave nothing to analyse.
            if (GuardBand < 0 || GuardBand >= 50)
                issues.Add(nameof(GuardBand), AnalyzeStagePointTaskBase_IssueGuardBandLimit);
            // The duration limit runs on a timer, whose interval can't pass int.MaxValue milliseconds.
            if (MaxDuration <= 0)
                issues.Add(nameof(MaxDuration), AnalyzeStagePointTaskBase_IssueMaxDurationLow);
            else if (MaxDuration * 60000 > int.MaxValue)
                issues.Add(nameof(MaxDuration), AnalyzeStagePointTaskBase_IssueMaxDurationHigh);
            // With 0 the particle limit would already be reached before the first field.
            if (MaxParticles < 1)
                issues.Add(nameof(MaxParticles), AnalyzeStagePointTaskBase_IssueMaxParticlesLow);
        }

        /// <summary>
        /// Reports at most one issue per file, the first of: not set, missing, changed since its
        /// checksum was kept.
        /// </summary>
        private static void CheckFile(IssuesCollection issues, string property, string fileName, string checksum, string notSet, string notFound, string different)
        {
            if (!IsSet(fileName))
                issues.Add(property, notSet);
            else if (!File.Exists(fileName))
                issues.Add(property, notFound);
            else if (checksum != null && checksum != Checksum(fileName))
                issues.Add(property, different);
        }

        /// <summary>A threshold is a grey-level band: 0 &lt;= lower (X) &lt;= upper (Y) &lt;= 255.</summary>
        private static bool IsGreyBand(Threshold threshold) => 0 <= threshold.X && threshold.X <= threshold.Y && threshold.Y <= 255;

        /// <summary>
        /// RAFARun.DEFAULT_STRING_VALUE counts as unset, like null and empty.
        /// </summary>
        private static bool IsSet(string value) => !string.IsNullOrEmpty(value) && value != RAFARun.DEFAULT_STRING_VALUE;

        /// <summary>
        /// The SHA-256 of the whole file in Base64, always 44 characters; null when the file is
        /// missing.
        /// </summary>
        private static string Checksum(string fileName)
        {
            if (!File.Exists(fileName))
                return null;
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(fileName)));
        }

        /// <summary>
        /// Stores and notifies even when the value is unchanged, and always invalidates the issues
        /// so they are rebuilt on the next check.
        /// </summary>
        protected void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            OnPropertyChanged(propertyName);
            InvalidateIssues();
        }

        /// <summary>The engine that analyses a field.</summary>
        protected virtual IAfaAnalysis CreateAnalysisInstance() => VirtualTaskLocator.Locate<IAfaAnalysis>();

        /// <summary>Holds a run the instrument paused until the token is cancelled (a resume or stop of the run).</summary>
        protected virtual Task SystemAnalysisPause(CancellationToken token) => Task.Delay(Timeout.Infinite, token);

        /// <summary>
        /// Applied as the scan speed before the fields are laid out.
        /// </summary>
        protected virtual float GetScanSpeedValue() => StageImageQuality;

        /// <summary>The name of the analysis's run: its record, its folder and its entry in the run's analysis template.</summary>
        public virtual string RunName => $"{StubName}_{ID}";

        /// <summary>What the run's progress record tells of the analysis.</summary>
        protected virtual void Describe(AfaAnalysisDescription description)
        {
            description.AnalysisStubName = StubName;
            // The detector is a fixed text here, whatever the instrument uses.
            description.AnalysisDetector = "BSED";
            description.AnalysisInstrument = TaskContext.Instance.Values.GetSemModel().ToString();
            // The operator recorded is the user the process runs as.
            description.AnalysisSEMOperator = Environment.UserName;
        }

        /// <summary>
        /// Guards _field, the field origin, _fieldParticles, _fault and the particle work in
        /// OnParticle, since particle and beam events can arrive while the field loop awaits.
        /// </summary>
        private readonly object _particleLock = new object();
        /// <summary>
        /// Layout indexes of the fields already done; filled from the resume data and after each
        /// kept field, and cleared only in Unload, so it survives a pause.
        /// </summary>
        private readonly List<int> _visitedFields = new List<int>();
        /// <summary>
        /// Output of the current field's particles, run only when the field is kept and cleared
        /// after every field.
        /// </summary>
        private readonly List<Action> _fieldOutput = new List<Action>();
        /// <summary>
        /// _stop lives from Start to the run's end, _duration from Analyze, _field for one field
        /// (linked to both), and _resume for one pause.
        /// </summary>
        private CancellationTokenSource _stop, _duration, _field, _resume;
        private IAfaAnalysis _analysis;
        private List<StageField> _fields;
        private RunProgressFile _record;
        private ScannedAreaCalculation _area;
        private StitchingDataSource _stitching;
        private AnalysisParticleOutput _output;
        private ZrrRuleEngine _morphology, _classRules;
        private List<ParticleClass> _classes;
        private LocalizedString _fault;
        /// <summary>
        /// _originX/_originY are the stage coordinates of the current field's top-left corner;
        /// _pixelSize is the stage width of one search pixel.
        /// </summary>
        private double _fieldMagnification, _pixelSize, _originX, _originY;
        /// <summary>
        /// _particles counts the run's particles (a resumed run's earlier ones included),
        /// _fieldParticles the current field's, and _wholeParticles numbers the saved, unfragmented
        /// particles.
        /// </summary>
        private int _runNo, _fieldsDone, _particles, _fieldParticles, _wholeParticles;

        /// <summary>A run that fails before its first field (the holder check of RunTask included) fails in the run status too.</summary>
        protected AnalyzeStagePointTaskBase()
        {
            // Before Analyze creates the record, no other run-status entry exists, so the failure
            // is reported here with zero fields and particles.
            OnTaskStatus += (task, status, message) =>
            {
                if (status == ThermoScientific.RAFA.Enums.TaskStatus.Failed && _record == null)
                    RunStatusDataEntry(RunStatusDataType.RunFailure, Plugin.RunFullName, Analyses.IndexOf(this) + 1, 0, 0);
            };
        }

        /// <summary>The analyses of the run, in order: an analysis's run number is its place among them, from 1.</summary>
        private List<AnalyzeStagePointTaskBase> Analyses => Plugin.ExecutionTasks.OfType<AnalyzeStagePointTaskBase>().ToList();

        /// <summary>
        /// The field engine is made once per load and dropped in Unload.
        /// </summary>
        protected override void Load() => _analysis = CreateAnalysisInstance();

        /// <summary>
        /// Returns at once; the task's outcome is the TaskFinished that Analyze returns.
        /// </summary>
        protected override bool Start()
        {
            _stop = new CancellationTokenSource();
            RunTask(Analyze);
            return true;
        }

        /// <summary>The instrument paused the run: it waits, its pause recorded, until the plug-in resumes or stops it.</summary>
        protected override void Pause()
        {
            // A fresh resume token per pause; this needs the record that Analyze creates.
            _resume = new CancellationTokenSource();
            _record.AddData(RunProgressFile.PageInformationals.AnalysisPaused, string.Empty);
            RunStatusDataEntry(RunStatusDataType.Pause, Plugin.RunFullName, _runNo, _fieldsDone, _particles);
            RunTask(async () =>
            {
                // Both a resume and a stop cancel the token; the cancellation is swallowed so
                // either continues into AnalyzeFields, which skips the visited fields and fails at
                // once on a stop.
                try { await SystemAnalysisPause(_resume.Token); }
                catch (OperationCanceledException) { }
                return await AnalyzeFields();
            });
        }

        /// <summary>Continues a paused run; a run resumed from the plug-in's resume file skips the fields it visited.</summary>
        protected override void Resume(object data = null)
        {
            // Fields saved by the plug-in are added to the visited ones, so the loop passes over
            // them.
            if (data is SRAFAFile saved && saved.VisitedFields != null)
                _visitedFields.AddRange(saved.VisitedFields);
            // With no pause under way _resume is null and nothing happens.
            _resume?.Cancel();
        }

        protected override void Stop()
        {
            RecordMessage(LogLevel.Information, "Analysis", ResourceManager.GetLocalizatedString(nameof(AnalyzeStagePointTask_WaitingForAllAnalysisComponentsToStop)));
            // Cancelling _stop also cancels the current field's linked token, so the engine is
            // told to stop; _resume is cancelled too, so a paused run wakes and sees the stop.
            _stop?.Cancel();
            _resume?.Cancel();
        }

        /// <summary>Brings the run status up to the fields and particles counted so far.</summary>
        protected override void StatusReport()
        {
            // Nothing is reported before Analyze has created the record.
            if (_record != null)
                RunStatusDataEntry(RunStatusDataType.EField, Plugin.RunFullName, _runNo, _fieldsDone, _particles);
        }

        /// <summary>
        /// Clears the visited fields so the next load starts from the first field; the rest of the
        /// run state is rebuilt by the next Analyze.
        /// </summary>
        protected override void Unload()
        {
            _visitedFields.Clear();
            _analysis = null;
            _record = null;
        }

        private async Task<TaskFinished> Analyze()
        {
            var vdTree = RAFAPlugin.VDTree;
            RecordMessage(LogLevel.Information, "Analysis", ResourceManager.GetLocalizatedString(nameof(AnalyzeStagePointTask_BeginningAnalysis)));
            // Position 1 is the beam on, as WatchBeam also reads it.
            if (vdTree.VirtualSEM.MainOnOff.EnginePos != 1)
                return TaskFinished.Failed(ResourceManager.GetLocalizatedString(nameof(AnalyzeStagePointTask_WHenBeamIsOff)));
            if (Plugin.StageFile == null || !Plugin.StageFile.Stubs.TryGetValue(StubName, out var stub))
                return TaskFinished.Failed(ResourceManager.GetLocalizatedString(nameof(Task_CouldntReachStubPosition)));

            // A field is one image at the analysis magnification; with a field size that image is the field size wide. An
            // adjustable overscan lays the fields by field size whatever the magnification.
            float displayWidth = vdTree.LocalDevices.DisplayWidth.EngineValue.Quantity;
            // With the magnification off, e.g. a display width of 50000 and a field size of 500
            // give a magnification of 100.
            _fieldMagnification = UseMagnification ? Magnification : displayWidth / AfaFieldSize;
            RecordMessage(LogLevel.Information, "Analysis", new LocalizedString("{0} {1}", ResourceManager.GetLocalizatedString(nameof(AnalyzeStagePointTask_SettingMagnification)), _fieldMagnification));
            await vdTree.LocalDevices.Magnification.SetValue((float)_fieldMagnification);
            await vdTree.VirtualSEM.Imaging.Scanning.ScanSpeed.SetValue(GetScanSpeedValue());
            RecordMessage(LogLevel.Information, "Analysis", ResourceManager.GetLocalizatedString(nameof(AnalyzeStagePointTask_MagnificationSet)));
            // Fields follow the magnification only when overscan is not adjustable.
            bool byMagnification = UseMagnification && !AdjustableOverscan;
            _fields = vdTree.CreateRAFAStageFields(stub, byMagnification, Magnification, AfaFieldSize, SearchDimensions).ToList();
            if (_fields.Count == 0)
                return TaskFinished.Failed(ResourceManager.GetLocalizatedString(nameof(Task_SelectedStubInStageFileDidntContainAnyFields)));
            // E.g. a display width of 100000 at magnification 100 with 512 pixels gives a pixel
            // about 1.95 wide.
            _pixelSize = displayWidth / _fieldMagnification / SearchDimensions;

            var analyses = Analyses;
            // Run numbers count from 1 in the run's order of analyses.
            _runNo = analyses.IndexOf(this) + 1;
            RecordMessage(LogLevel.Information, "Analysis", new LocalizedString("{0} {1}/{2}", ResourceManager.GetLocalizatedString(nameof(AnalyzeStagePointTask_StartingAnalysisIndexOf)), _runNo, analyses.Count));
            // Also sets the plug-in's current run directory, which Finish uses for the stitching
            // and the particle file.
            var runDirectory = RAFAPlugin.CurrentRunDirectory = Path.Combine(Plugin.RunDirectory, RunName);
            Directory.CreateDirectory(runDirectory);
            _record = Plugin.ProgressTxt.GetOrCreateNextRunProgressFile(RunName);
            Describe(_record.AnalysisDescription);
            _record.AFACurrentRunBaseDirectory = runDirectory;
            _record.Start(vdTree);
            // The area calculation gets the field width the layout used.
            _area = new ScannedAreaCalculation(byMagnification ? displayWidth / Magnification : AfaFieldSize, 1, (uint)MaxParticlesPerEField);
            // The area is divided by 1e6 before it goes to the record.
            _area.TotalAreaScannedChanged += area => _record.AreaScanned = area / 1e6f;
            _morphology = new ZrrRuleEngine(MorphologyFileName, true);
            // Without EDS the morphology rules also classify.
            _classRules = CollectEDS ? new ZrrRuleEngine(ClassRuleFileName, true) : _morphology;
            // One class per rule in rule order, so a particle's rule-match index selects its
            // class.
            _classes = _classRules.Rules.Select(r => new ParticleClass { ClassName = r.RuleName }).ToList();
            _stitching = new StitchingDataSource(Path.Combine(runDirectory, "Stitching"), Plugin.Recipe?.AnalysisName ?? RunName, RunName, _pixelSize);
            // A resumed run keeps what its visited fields gave: their area, the particles of its particle file and the
            // particle count of its run status.
            var particlesFile = Path.Combine(runDirectory, "particles.txt");
            // A run counts as resumed only when it has visited fields and its particle file
            // exists.
            bool resumed = _visitedFields.Count > 0 && File.Exists(particlesFile);
            // Skips the header line; the class name is the second tab-separated column, and a line
            // with fewer columns throws.
            var earlier = resumed ? File.ReadAllLines(particlesFile).Skip(1).Select(line => line.Split('\t')[1]).ToList() : new List<string>();
            foreach (var particleClass in _classes)
                particleClass.Classified = earlier.Count(name => name == particleClass.ClassName);
            // Each visited field goes to the area calculation as a field started and ended at
            // (0,0) with no particles.
            foreach (var field in _visitedFields)
            {
                _area.FieldStarted(new Position(0, 0));
                _area.EfieldEnded();
            }
            _output = new AnalysisParticleOutput(particlesFile, resumed);
            Plugin.OutputRecord.LogFileEvent(JAFARFileTypes.PXZ, JAFARFileActions.Created, particlesFile);
            _fieldsDone = _visitedFields.Count;
            _wholeParticles = earlier.Count;
            // A resumed run reads the _runNo-th ParticleCount of RunStatus.xml; e.g. run 2 reads
            // the second.
            _particles = resumed ? int.Parse(XDocument.Load(Plugin.RunDirectory + "\\RunStatus.xml").Descendants("ParticleCount").ElementAt(_runNo - 1).Value) : 0;
            _fault = null;
            // The duration token cancels itself after MaxDuration minutes, ending the current
            // field and, at the next check, the run.
            _duration = new CancellationTokenSource(TimeSpan.FromMinutes(MaxDuration));
            // The handlers are attached only once all the run state is ready; the early returns
            // above attach nothing, and Finish detaches them.
            Plugin.OnNewParticle += OnParticle;
            vdTree.VirtualSEM.MainOnOff.OnVDChanged += WatchBeam;
            vdTree.VirtualSEM.Imaging.Optics.TungstenFilament.Emission.OnVDChanged += WatchBeam;
            RunStatusDataEntry(RunStatusDataType.RunStart, Plugin.RunFullName, _runNo, 0, 0);
            return await AnalyzeFields();
        }

        /// <summary>Analyses the fields not yet visited, in their layout order, until the last or a limit.</summary>
        private async Task<TaskFinished> AnalyzeFields()
        {
            // i is the field's layout index, the same index kept in _visitedFields and passed to
            // Plugin.FieldVisited.
            for (int i = 0; i < _fields.Count; i++)
            {
                if (_visitedFields.Contains(i))
                    continue;
                // A stop or fault (Failed) outranks a limit (Success).
                var reason = Fault() ?? LimitReached();
                if (reason != null)
                    return Finish(reason);
                var center = _fields[i].StageFieldCenterPoint;
                RecordMessage(LogLevel.Information, "Analysis", new LocalizedString("{0} {1}/{2}", ResourceManager.GetLocalizatedString(nameof(AnalyzeStagePointTask_MovingToStageField)), i + 1, _fields.Count));
                if (await Utils.MoveStageTo(Plugin, center) != StageMoveResult.Succeeded)
                    return Finish(TaskFinished.Failed(ResourceManager.GetLocalizatedString(nameof(AnalyzeStagePointTask_CouldntReachStagePoint))));

                // The field width is displayWidth / _fieldMagnification, e.g. about 1000 for the
                // pixel size above.
                double fieldWidth = _pixelSize * SearchDimensions;
                lock (_particleLock)
                {
                    // Stage y runs opposite to image y: a centre of (1000, 2000) with width 100
                    // gives an origin of (950, 2050).
                    _originX = center.X_Coordinate - fieldWidth / 2;
                    _originY = center.Y_Coordinate + fieldWidth / 2;
                    _fieldParticles = 0;
                    // Made under the lock so OnParticle never sees a half-set field.
                    _field = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token, _duration.Token);
                }
                Plugin.RafaDurationEstimate.StartField();
                _area.FieldStarted(new Position(center.X_Coordinate, center.Y_Coordinate));
                // Particles of the field arrive through OnParticle while this awaits.
                bool ended = await _analysis.AnalyzeField(_field.Token);
                // After this, late particles of the field are ignored.
                lock (_particleLock)
                    _field.Cancel();
                // A field that ended keeps its particles and is visited; one cut off by a pause, stop or fault is left
                // for a resume to analyse whole.
                if (ended && Fault() == null)
                {
                    // Queued output runs in arrival order, so saved particles keep their
                    // numbering.
                    _fieldOutput.ForEach(output => output());
                    _fieldsDone++;
                    _area.EfieldEnded();
                    RunStatusDataEntry(RunStatusDataType.EField, Plugin.RunFullName, _runNo, _fieldsDone, _particles);
                    RunStatusDataEntry(RunStatusDataType.StageFieldEnd, Plugin.RunFullName, _runNo, _fieldsDone, _particles);
                    _visitedFields.Add(i);
                    Plugin.FieldVisited(i);
                }
                else
                    _particles -= _fieldParticles;
                // Cleared either way, so a dropped field's output never runs.
                _fieldOutput.Clear();
                Plugin.RafaDurationEstimate.StopField();
                RecordMessage(LogLevel.Information, "Analysis", new LocalizedString("{0} {1}/{2}: {3} particles, {4} in all", ResourceManager.GetLocalizatedString(nameof(AnalyzeStagePointTask_MoreFieldsToScan)), i + 1, _fields.Count, _fieldParticles, _particles));
                // Only a device pause (position 2) gets here. A stop or beam fault comes back as
                // ended, is dropped for its fault, and the next pass finishes Failed; a limit or
                // timeout keeps the field, and LimitReached then finishes with Success.
                if (!ended)
                    return TaskFinished.Pause(ResourceManager.GetLocalizatedString(nameof(Task_TaskWasInterrupted)));
            }
            // After the last field a fault still fails the run.
            return Finish(Fault() ?? TaskFinished.Success(ResourceManager.GetLocalizatedString(nameof(AnalyzeStagePointTask_NoMoreFieldsEnding))));
        }

        private TaskFinished Fault()
        {
            // _stop is read outside the lock; only _fault needs it.
            if (_stop.IsCancellationRequested)
                return TaskFinished.Failed(ResourceManager.GetLocalizatedString(nameof(Task_Manually_Stopped)));
            lock (_particleLock)
                return _fault != null ? TaskFinished.Failed(_fault) : null;
        }

        private TaskFinished LimitReached()
        {
            // Checked in this order before each field; e.g. with MaxFields 100 the run ends before
            // the 101st field, and ExceededMax is recorded.
            if (_particles >= MaxParticles)
                return TaskFinished.Success(ResourceManager.GetLocalizatedString(nameof(Task_MaxParticlesPerRunReached)));
            if (_duration.IsCancellationRequested)
                return TaskFinished.Success(ResourceManager.GetLocalizatedString(nameof(Task_MaxAnalysisDurationReached)));
            if (_fieldsDone < MaxFields)
                return null;
            _record.AddData(RunProgressFile.Informational.ExceededMax, string.Empty);
            return TaskFinished.Success(ResourceManager.GetLocalizatedString(nameof(Task_MaxFieldsReached)));
        }

        /// <summary>
        /// A particle of the field being analysed: counted, its area taken into the scanned area and, when the field ends,
        /// kept as a fragment when it touches the field's edge, else saved with its class. The field ends at its particle
        /// limit or the run's.
        /// </summary>
        private void OnParticle(TokenValueMap particle)
        {
            lock (_particleLock)
            {
                // Between fields, or after a field was cut, particles are ignored.
                if (_field == null || _field.IsCancellationRequested)
                    return;
                _particles++;
                _fieldParticles++;
                Plugin.RafaDurationEstimate.AddParticle();
                // The bounding box is in search pixels from the field's top-left corner.
                float x = particle[ApaTokens.ApaTknContoured_Particle_Bound_Box_Min_X], y = particle[ApaTokens.ApaTknContoured_Particle_Bound_Box_Min_Y];
                float width = particle[ApaTokens.ApaTknContoured_Particle_Bound_Box_Width], height = particle[ApaTokens.ApaTknContoured_Particle_Bound_Box_Height];
                // The box centre in stage units: x 100 and width 20 at pixel size 2 and origin 950
                // give 950 + 110 × 2 = 1170.
                _area.UpdateScannedEfieldArea(new Position((float)(_originX + (x + width / 2) * _pixelSize), (float)(_originY - (y + height / 2) * _pixelSize)), (float)(width * _pixelSize), (float)(height * _pixelSize));
                // A box that touches an edge is a fragment: with 512 pixels, x 500 and width 12
                // reach 512.
                if (x <= 0 || y <= 0 || x + width >= SearchDimensions || y + height >= SearchDimensions)
                {
                    var fragment = new CFAFragmentRecord(particle, _originX, _originY);
                    _fieldOutput.Add(() => _stitching.AddFragment(fragment));
                }
                else
                {
                    // A missing or out-of-range rule match leaves the particle Unclassified.
                    var match = particle.HasToken(ApaTokens.ApaClassificationRuleMatch) ? (int)particle[ApaTokens.ApaClassificationRuleMatch] : -1;
                    var particleClass = match >= 0 && match < _classes.Count ? _classes[match] : null;
                    // The class count and particle number are taken only when the field is kept,
                    // so a dropped field uses no numbers.
                    _fieldOutput.Add(() =>
                    {
                        if (particleClass != null)
                            particleClass.Classified++;
                        _output.SaveParticle(particle, ++_wholeParticles, particleClass?.ClassName ?? "Unclassified");
                    });
                }
                // Cancelling the field token makes the engine request position 0, which ends the
                // field.
                if (_particles >= MaxParticles || _fieldParticles >= MaxParticlesPerEField)
                    _field.Cancel();
            }
        }

        /// <summary>The beam switched off or the emission gone ends the field and fails the run.</summary>
        private void WatchBeam(VirtualDevice device, VDEvents eventType)
        {
            var optics = RAFAPlugin.VDTree.VirtualSEM;
            // Only an engine-value change leaving the beam off or the emission at or below 0
            // counts.
            if (eventType != VDEvents.VD_EVENT_ENGINEVAL_CHANGED || (optics.MainOnOff.EnginePos == 1 && optics.Imaging.Optics.TungstenFilament.Emission.Val > 0))
                return;
            bool beamOff = optics.MainOnOff.EnginePos != 1;
            RecordMessage(LogLevel.Error, "Analysis", ResourceManager.GetLocalizatedString(beamOff ? nameof(AnalyzeStagePointTask_MainOnOffTurnedOff) : nameof(AnalyzeStagePointTask_NotEnoughEmissionCurrent)));
            lock (_particleLock)
            {
                // The first fault is kept; later ones only add log messages.
                _fault = _fault ?? ResourceManager.GetLocalizatedString(beamOff ? nameof(AnalyzeStagePointTask_TheBeamNoLongerHasPower) : nameof(AnalyzeStagePointTask_TheFilamentEmissionIsBad));
                // _field is null before the first field, so the beam watch does nothing to it
                // then.
                _field?.Cancel();
            }
        }

        /// <summary>Ends the run: its records are completed, the particles cut by field edges stitched and the progress file written.</summary>
        private TaskFinished Finish(TaskFinished result)
        {
            var vdTree = RAFAPlugin.VDTree;
            // The handlers are detached first, so no particle or beam event changes the state
            // during stitching.
            Plugin.OnNewParticle -= OnParticle;
            vdTree.VirtualSEM.MainOnOff.OnVDChanged -= WatchBeam;
            vdTree.VirtualSEM.Imaging.Optics.TungstenFilament.Emission.OnVDChanged -= WatchBeam;
            _area.AnalysisFinished();
            _record.UpdateDataFromVdTree(vdTree);
            // Warns when the record reports an emission drift, with the initial and final
            // emission.
            if (_record.EmissionDriftedBool)
                RecordMessage(LogLevel.Warning, "Analysis", new LocalizedString("{0} {1} {2}", ResourceManager.GetLocalizatedString(nameof(AnalyzeStagePointTask_EmissionDriftInititalNow)), _record.Emissioninitial, _record.PostRunEmission));
            bool succeeded = result.Status == TaskFinished.StatusE.Success;
            _record.AddData(succeeded ? RunProgressFile.PageInformationals.AnalysisCompleted : RunProgressFile.PageInformationals.AnalysisTerminated, result.Message);
            _record.RunFinished = true;
            // The run status gets success or failure with the final counts.
            RunStatusDataEntry(succeeded ? RunStatusDataType.RunSuccess : RunStatusDataType.RunFailure, Plugin.RunFullName, _runNo, _fieldsDone, _particles);

            // The first recipe report whose merged passes name this stub and ID; none without a
            // recipe.
            var report = Plugin.Recipe?.ReportsToCreate.FirstOrDefault(r => r.PassesToMerge.Any(p => p.Key == StubName && p.Value == ID));
            // Runs synchronously; the vector file is opened only with EDS, and the saved particle
            // count and classes go to the stitching.
            new StitchingPostProcessor(_stitching.FindStitches(), _stitching, _output, Plugin.ProgressTxt, _record, CollectEDS, _morphology,
                CollectEDS ? new VectorFile(VectorFileName) : null, _classRules, (ulong)MinEDSCounts, SpectrumQuantificationType.Standardless,
                LimitedCorrectionType.ZAF, (EDSResultFormatEnum)EDSResultFormat, ElementThreshold, _classRules.Rules, _fieldMagnification, 1, RasterMode,
                _pixelSize, (ThermoScientific.AFA.Enums.DPerpStyle)DPerpStyle, _wholeParticles, _classes, null, EnableFeretMax, RunName, ID, StubName,
                RAFAPlugin.CurrentRunDirectory, report != null, Plugin.Recipe, report).Execute();
            Plugin.OutputRecord.LogFileEvent(JAFARFileTypes.PXZ, JAFARFileActions.Saved, Path.Combine(RAFAPlugin.CurrentRunDirectory, "particles.txt"));
            RecordMessage(LogLevel.Information, "Analysis", ResourceManager.GetLocalizatedString(nameof(AnalyzeStagePointTask_AnalysisEnding)));
            return result;
        }

        #region ITask
        /// <summary>
        /// Part of RunName and of the match against a report's merged passes.
        /// </summary>
        public int ID { get; set; }
        public int TimeOutValue => 0;
        public TaskStyle Style { get => _style; set => Set(ref _style, value); }
        /// <summary>
        /// These fixed values ignore whatever is set.
        /// </summary>
        public bool UseStub { get => true; set { } }
        public bool UseStubIndex { get => false; set { } }
        public uint StubIndex { get => 0; set { } }
        public bool IsQC { get => false; set { } }
        public bool IsAnalyzeStagePointTaskBase { get => true; set { } }
        /// <summary>
        /// Does nothing with its data.
        /// </summary>
        public void Wipe(object data = null) { }
        #endregion
    }
}
