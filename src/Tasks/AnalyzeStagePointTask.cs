/*
 * Adds sixteen particle-descriptor switches and five sample texts to the stub analysis of its base
 * class, all of them persisted settings. The texts can name the run folder and go into the run's
 * progress record after the base class's own entries. CreateAnalysisInstance writes the task's
 * settings to the instrument's feature-analysis devices as requested values, hands the morphology
 * file to the engine, and returns a field engine that drives the devices' task control.
 * LoadFromTemplate fills the same persisted settings from a text template by reflection, through
 * the property setters.
 */
namespace RAFA.Tasks
{
    using System.ComponentModel;
    using System.IO;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Controls;
    using Aspex.Internal.AFA;
    using Aspex.Internal.SDK;
    using Aspex.Internal.SDK.VirtualDevices;
    using RAFA.Output;
    using ThermoScientific.AFA.Enums;
    using ThermoScientific.Localization;
    using static RAFA.Properties.Resources;

    /// <summary>
    /// The feature analysis of one stub, with the particle descriptors to measure and the sample's texts.
    /// </summary>
    [SupportedMicroscope(SEMModelType.SydaLia)]
    [SupportedMicroscope(SEMModelType.PhomFP)]
    public class AnalyzeStagePointTask : AnalyzeStagePointTaskBase
    {
        /// <summary>
        /// Static, so they describe the task type as a whole and are shared by every instance
        /// rather than held per task.
        /// </summary>
        public static string Name = AnalyzeStagePointTask_Name;
        public static TaskCategory Category = TaskCategory.Analysis;
        public static bool IsEnabled = true;

        /// <summary>
        /// Every descriptor switch starts on, so a new task has all sixteen selected until the user
        /// clears some.
        /// </summary>
        private bool _dMaxUse = true, _dMinUse = true, _dAverageUse = true, _dPerpUse = true, _roundnessUse = true, _orientationUse = true, _areaUse = true, _voidStatsUse = true;
        private bool _equicircularUse = true, _hullAreaUse = true, _hullPerimeterUse = true, _skeletonLengthUse = true, _edgeRoughnessUse = true, _perimeterLengthUse = true, _formFactorUse = true, _intensityStatsUse = true;
        /// <summary>
        /// The texts start empty, not null, because RunName compares SampleNumber and Description
        /// with string.Empty; a null text would not equal it and would be taken as the folder name.
        /// </summary>
        private string _description = string.Empty, _sampleDescription = string.Empty, _sampleGroup = string.Empty, _sampleNumber = string.Empty, _comment = string.Empty;

        /// <summary>
        /// Looked up by the same resource key that gives Name, so it is the localized form of that
        /// name.
        /// </summary>
        public override LocalizedString LocalizedName => ResourceManager.GetLocalizatedString("AnalyzeStagePointTask_Name");

        /// <summary>
        /// Each persisted setting stores through the base class's Set, which raises the change
        /// notification and invalidates the task's issues; the PropertyData mark is also what lets
        /// LoadFromTemplate write the property.
        /// </summary>
        [PropertyData] public bool DMaxUse { get => _dMaxUse; set => Set(ref _dMaxUse, value); }
        [PropertyData] public bool DMinUse { get => _dMinUse; set => Set(ref _dMinUse, value); }
        [PropertyData] public bool DAverageUse { get => _dAverageUse; set => Set(ref _dAverageUse, value); }
        [PropertyData] public bool DPerpUse { get => _dPerpUse; set => Set(ref _dPerpUse, value); }
        [PropertyData] public bool RoundnessUse { get => _roundnessUse; set => Set(ref _roundnessUse, value); }
        [PropertyData] public bool OrientationUse { get => _orientationUse; set => Set(ref _orientationUse, value); }
        [PropertyData] public bool AreaUse { get => _areaUse; set => Set(ref _areaUse, value); }
        [PropertyData] public bool VoidStatsUse { get => _voidStatsUse; set => Set(ref _voidStatsUse, value); }
        [PropertyData] public bool EquicircularUse { get => _equicircularUse; set => Set(ref _equicircularUse, value); }
        [PropertyData] public bool HullAreaUse { get => _hullAreaUse; set => Set(ref _hullAreaUse, value); }
        [PropertyData] public bool HullPerimeterUse { get => _hullPerimeterUse; set => Set(ref _hullPerimeterUse, value); }
        [PropertyData] public bool SkeletonLengthUse { get => _skeletonLengthUse; set => Set(ref _skeletonLengthUse, value); }
        [PropertyData] public bool EdgeRoughnessUse { get => _edgeRoughnessUse; set => Set(ref _edgeRoughnessUse, value); }
        [PropertyData] public bool PerimeterLengthUse { get => _perimeterLengthUse; set => Set(ref _perimeterLengthUse, value); }
        [PropertyData] public bool FormFactorUse { get => _formFactorUse; set => Set(ref _formFactorUse, value); }
        [PropertyData] public bool IntensityStatsUse { get => _intensityStatsUse; set => Set(ref _intensityStatsUse, value); }

        [PropertyData] public string Description { get => _description; set => Set(ref _description, value); }
        [PropertyData] public string SampleDescription { get => _sampleDescription; set => Set(ref _sampleDescription, value); }
        [PropertyData] public string SampleGroup { get => _sampleGroup; set => Set(ref _sampleGroup, value); }
        [PropertyData] public string SampleNumber { get => _sampleNumber; set => Set(ref _sampleNumber, value); }
        [PropertyData] public string Comment { get => _comment; set => Set(ref _comment, value); }

        /// <summary>
        /// The settings view gets the task itself, so edits made in the view go straight to these
        /// properties.
        /// </summary>
        public override UserControl CreateSettingsGUI(ITaskGUIParent parent) => new AnalyzeStagePointTaskGUI(this, parent);

        /// <summary>The run folder is named by the sample number or the description when the settings choose one that is set.</summary>
        public override string RunName =>
            RunFolderNaming == RunFolderNaming.BySampleNumber && SampleNumber != string.Empty ? SampleNumber
            : RunFolderNaming == RunFolderNaming.ByDescription && Description != string.Empty ? Description
            : base.RunName;

        protected override void Describe(AfaAnalysisDescription description)
        {
            // The base class fills the stub name, detector, instrument and operator first; the
            // sample texts are then added after them.
            base.Describe(description);
            description.AnalysisSampleNumber = SampleNumber;
            description.SampleGroup = SampleGroup;
            description.SampleDescription = SampleDescription;
            description.AnalysisComment = Comment;
        }

        /// <summary>
        /// The instrument's own feature analysis: the task's settings go to its devices the way ParticleSearchAFA writes its
        /// run (requests only), and its morphology file to the engine.
        /// </summary>
        protected override IAfaAnalysis CreateAnalysisInstance()
        {
            var afa = RAFAPlugin.TaskVDTree.VirtualOperator.AutomatedFeatureAnalysis;
            // Every write here is a request (RequestedPos or RequestedValue), and all of them are
            // made before the field engine is returned, so the settings are in place before the
            // first field is started.
            afa.Technique.RequestedPos = 0;
            afa.EFields.RequestedPos = 1;
            // A Threshold's X is the lower grey level and Y the upper, as IsGreyBand in the base
            // class checks.
            afa.ParticleSearch.LowerThreshold.RequestedValue = SearchThreshold.X;
            afa.ParticleSearch.UpperThreshold.RequestedValue = SearchThreshold.Y;
            afa.ParticleSearch.Resolution.RequestedValue = SearchDimensions;
            afa.ParticleSearch.Dwell.RequestedPos = (uint)SearchQuality;
            afa.RotatingChords.LowerThreshold.RequestedValue = MeasureThreshold.X;
            afa.RotatingChords.UpperThreshold.RequestedValue = MeasureThreshold.Y;
            afa.RotatingChords.Dwell.RequestedPos = (uint)MeasureQuality;
            // GuardBand is a double on the task but goes to the device as a float.
            afa.GuardBand.RequestedValue = (float)GuardBand;
            afa.MaxPartPerField.RequestedValue = MaxParticlesPerEField;
            // Booleans become device positions: 1 for on, 0 for off.
            afa.AcceptLargeParticles.RequestedPos = ShouldAcceptLargeParticles ? 1u : 0u;
            afa.ComplexConfig.DMaxOnOff.RequestedPos = DMaxUse ? 1u : 0u;
            afa.ComplexConfig.DMinOnOff.RequestedPos = DMinUse ? 1u : 0u;
            afa.EDSAnalysis.MinEDS.RequestedValue = (float)MinEDS;
            afa.EDSAnalysis.MinCounts.RequestedValue = MinEDSCounts;
            afa.EDSAnalysis.TargetCounts.RequestedValue = TargetCounts;
            Plugin.SetMorphologyFileToEngine(MorphologyFileName);
            // The engine drives the task-control device, which AnalyzeField switches and watches.
            return new DeviceAnalysis(afa.TaskControl);
        }

        /// <summary>A field analysed by starting the instrument's routine (1) and waiting until it ends (0) or pauses (2).</summary>
        private sealed class DeviceAnalysis : IAfaAnalysis
        {
            private readonly VirtualDevice _control;

            public DeviceAnalysis(VirtualDevice control) { _control = control; }

            /// <summary>
            /// Returns true when the routine ended and false when it paused, which the base class's
            /// field loop treats as an interruption.
            /// </summary>
            public async Task<bool> AnalyzeField(CancellationToken token)
            {
                // A token that is already cancelled reports the field as ended without starting
                // the routine.
                if (token.IsCancellationRequested)
                    return true;
                // RunContinuationsAsynchronously keeps the awaiting code from running inline
                // inside TrySetResult, which is called from the device's change event.
                var ended = new TaskCompletionSource<uint>(TaskCreationOptions.RunContinuationsAsynchronously);
                // Any engine-value change to a position other than 1 ends the wait with that
                // position; later changes are ignored because TrySetResult only succeeds once.
                VirtualDevice.OnVDChangedType watch = (device, eventType) =>
                {
                    if (eventType == VDEvents.VD_EVENT_ENGINEVAL_CHANGED && device.EnginePos != 1)
                        ended.TrySetResult(device.EnginePos);
                };
                // The watcher is attached before position 1 is requested, so an end reported right
                // after the request is not missed.
                _control.OnVDChanged += watch;
                try
                {
                    // Cancellation requests position 0, which the watcher then sees as an end: a
                    // stop, fault or limit therefore returns true. The registration is disposed
                    // with the using block, so a cancel after the field no longer writes the
                    // device.
                    using (token.Register(() => _control.RequestedPos = 0))
                    {
                        _control.RequestedPos = 1;
                        // Position 0 gives true and 2 gives false; any other position other than 1
                        // also counts as ended.
                        return await ended.Task != 2;
                    }
                }
                finally
                {
                    // Detached on every exit, including exceptions, so a watcher never outlives
                    // its field.
                    _control.OnVDChanged -= watch;
                }
            }
        }

        /// <summary>
        /// Takes the persisted settings from a template (.atp): one "Name=Value" line per setting, values in
        /// invariant text as a recipe keeps them. Lines naming no persisted setting are passed over.
        /// </summary>
        public void LoadFromTemplate(string fileName)
        {
            // The whole file is read first; a missing or unreadable file throws before any setting
            // changes.
            foreach (var line in File.ReadAllLines(fileName))
            {
                // Splitting at the first '=' only keeps any later '=' in the value; a line without
                // '=' gives a single part and is skipped below.
                var parts = line.Split(new[] { '=' }, 2);
                var property = GetType().GetProperty(parts[0].Trim());
                // IsDefined with inherit set to true also accepts the persisted settings declared
                // in the base class.
                if (parts.Length < 2 || property == null || !property.IsDefined(typeof(PropertyData), true))
                    continue;
                // A type whose converter reads strings is converted as invariant text, e.g.
                // "Magnification = 200" gives the int 200 and "DMaxUse=False" gives false; any
                // other type must have a static Parse(string). A value that fails to convert
                // throws out of the loop, leaving the earlier lines already applied.
                var converter = TypeDescriptor.GetConverter(property.PropertyType);
                property.SetValue(this, converter.CanConvertFrom(typeof(string))
                    ? converter.ConvertFromInvariantString(parts[1].Trim())
                    : property.PropertyType.GetMethod("Parse", new[] { typeof(string) }).Invoke(null, new object[] { parts[1].Trim() }));
            }
        }
    }
}
