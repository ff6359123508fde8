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
    using Aspex.Internal.AFA;
    using Aspex.Internal.SDK;
    using ThermoScientific.Image;
    using ThermoScientific.Localization;
    using ThermoScientific.RAFA.Enums;
    using static RAFA.Properties.Resources;

    /// <summary>
    /// A feature analysis of one stub: the settings a recipe keeps for it and the issues they raise.
    /// </summary>
    public abstract class AnalyzeStagePointTaskBase : Task2, ThermoScientific.RAFA.ITask, ITaskWithFiles
    {
        private string _stubName, _morphologyFileName = string.Empty, _vectorFileName = string.Empty, _classRuleFileName = string.Empty;
        private string _morphologyFileChecksum, _vectorFileChecksum, _classRuleFileChecksum;
        private bool _stopOnFailure, _useMagnification = true, _adjustableOverscan, _shouldAcceptLargeParticles, _collectEDS, _enableFeretMax;
        private double _magnification = 100, _afaFieldSize = 1000, _guardBand, _maxDuration = 60, _elementThreshold = 0.5, _minEDS = 1, _maxEDS = 5;
        private int _searchDimensions = 512, _searchQuality = 1, _measureQuality = 4, _maxFields = 100, _maxParticles = 1000, _maxParticlesPerEField = 100;
        private int _edsResultFormat, _minEDSCounts = 1000, _targetCounts = 10000, _rasterMode, _brightness = -1, _contrast = -1, _analysisGroupId = -1;
        private uint _dPerpStyle;
        private float _stageImageQuality = 1, _fBrightness, _fContrast;
        private Threshold _searchThreshold = new Threshold(128, 255), _measureThreshold = new Threshold(128, 255);
        private RunFolderNaming _runFolderNaming;
        private TaskStyle _style;

        public abstract LocalizedString LocalizedName { get; }

        /// <summary>The field layouts offered, "1x1" to "5x5".</summary>
        public ObservableCollection<string> EFieldEnums { get; protected set; } = new ObservableCollection<string> { "1x1", "2x2", "3x3", "4x4", "5x5" };

        [PropertyData] public string StubName { get => _stubName; set => Set(ref _stubName, value); }
        [PropertyData] public bool StopOnFailure { get => _stopOnFailure; set => Set(ref _stopOnFailure, value); }
        [PropertyData] public bool UseMagnification { get => _useMagnification; set => Set(ref _useMagnification, value); }
        [PropertyData] public double Magnification { get => _magnification; set => Set(ref _magnification, value); }
        /// <summary>Width of a stage field in micrometres, used when UseMagnification is off.</summary>
        [PropertyData] public double AfaFieldSize { get => _afaFieldSize; set => Set(ref _afaFieldSize, value); }
        [PropertyData] public bool AdjustableOverscan { get => _adjustableOverscan; set => Set(ref _adjustableOverscan, value); }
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
        [PropertyData] public int EDSResultFormat { get => _edsResultFormat; set => Set(ref _edsResultFormat, value); }
        [PropertyData] public double ElementThreshold { get => _elementThreshold; set => Set(ref _elementThreshold, value); }
        /// <summary>Shortest and longest EDS acquisition in seconds.</summary>
        [PropertyData] public double MinEDS { get => _minEDS; set => Set(ref _minEDS, value); }
        [PropertyData] public double MaxEDS { get => _maxEDS; set => Set(ref _maxEDS, value); }
        [PropertyData] public int MinEDSCounts { get => _minEDSCounts; set => Set(ref _minEDSCounts, value); }
        [PropertyData] public int TargetCounts { get => _targetCounts; set => Set(ref _targetCounts, value); }
        [PropertyData] public int RasterMode { get => _rasterMode; set => Set(ref _rasterMode, value); }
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

        public IEnumerable<string> Files => new[] { MorphologyFileName, VectorFileName, ClassRuleFileName }.Where(IsSet);

        protected override void GetIssues(IssuesCollection issues)
        {
            if (!IsSet(StubName))
                issues.Add(nameof(StubName), Task_IssueStubNotSelected);
            if (Style != TaskStyle.Run)
                issues.Add(AnalyzeStagePointTaskBase_IssueDataRunsSectionOnly);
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
            if (MaxParticles < 1)
                issues.Add(nameof(MaxParticles), AnalyzeStagePointTaskBase_IssueMaxParticlesLow);
        }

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

        private static bool IsSet(string value) => !string.IsNullOrEmpty(value) && value != RAFARun.DEFAULT_STRING_VALUE;

        private static string Checksum(string fileName)
        {
            if (!File.Exists(fileName))
                return null;
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(File.ReadAllBytes(fileName)));
        }

        protected void Set<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            field = value;
            OnPropertyChanged(propertyName);
            InvalidateIssues();
        }

        // The analysis run (ANALYSIS-RUN) overrides these.
        protected virtual IAfaAnalysis CreateAnalysisInstance() => VirtualTaskLocator.Locate<IAfaAnalysis>();
        protected virtual Task SystemAnalysisPause(CancellationToken token) => Task.CompletedTask;
        protected virtual float GetScanSpeedValue() => StageImageQuality;

        protected override void Load() { }
        protected override bool Start() { OnTaskFailed(null); return false; }
        protected override void Pause() { }
        protected override void Resume(object data = null) { }
        protected override void Stop() { }
        protected override void StatusReport() { }
        protected override void Unload() { }

        #region ITask
        public int ID { get; set; }
        public int TimeOutValue => 0;
        public TaskStyle Style { get => _style; set => Set(ref _style, value); }
        public bool UseStub { get => true; set { } }
        public bool UseStubIndex { get => false; set { } }
        public uint StubIndex { get => 0; set { } }
        public bool IsQC { get => false; set { } }
        public bool IsAnalyzeStagePointTaskBase { get => true; set { } }
        public void Wipe(object data = null) { }
        #endregion
    }
}
