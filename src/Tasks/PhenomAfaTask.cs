/*
 * Builds and configures a Phenom AFA analysis for the two microscope models named in its
 * attributes. The constructor offers a single field layout, "1x1", and sets a fixed magnification
 * from which the AFA field size is derived. When an analysis is needed, CreateAnalysisInstance
 * locates an IPhenomAfaAnalysis and copies the task's current settings into it in one step.
 * Pausing waits until the token is cancelled, and the scan speed comes from StageImageQuality.
 */
namespace RAFA.Tasks;

using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using Aspex.Internal.AFA;
using Aspex.Internal.SDK;
using ThermoScientific.AFA.Enums;
using ThermoScientific.RAFA.Enums;
using static RAFA.Properties.Resources;

[SupportedMicroscope(SEMModelType.SydaLiaMicrogel)]
[SupportedMicroscope(SEMModelType.Phenom)]
public class PhenomAfaTask : AnalyzeStagePointTaskBase
{
    public static string Name = PhenomAfaTask_Name;
    public static TaskCategory Category = TaskCategory.Analysis;
    public static bool IsEnabled = true;

    private bool _forceSquareImages;

    public override ThermoScientific.Localization.LocalizedString LocalizedName => ResourceManager.GetLocalizatedString("PhenomAfaTask_Name");

    [PropertyData]
    public bool ForceSquareImages
    {
        get => _forceSquareImages;
        set
        {
            _forceSquareImages = value;
            OnPropertyChanged(nameof(ForceSquareImages));
        }
    }

    public PhenomAfaTask()
    {
        // Only one field layout is offered to the user.
        EFieldEnums = new System.Collections.ObjectModel.ObservableCollection<string>
        {
            "1x1",
        };
        Magnification = 270;
        // Runs after Magnification is set, so the field size is derived from 270.
        AfaFieldSize = (1000 / Magnification) * 100;
    }

    /// <summary>
    /// Nine powers of two, from 1 to 256.
    /// </summary>
    public System.Collections.Generic.IEnumerable<int> FrameAveragesList =>
    new int[] { 1, 2, 4, 8, 16, 32, 64, 128, 256 };

    public override UserControl CreateSettingsGUI(ITaskGUIParent parent)
    {
        return new PhenomAfaTaskGUI(this, parent);
    }

    protected override IAfaAnalysis CreateAnalysisInstance()
    {
        var analysis = VirtualTaskLocator.Locate<IPhenomAfaAnalysis>();
        // The settings are read from the task's properties at creation time, so later property
        // changes do not reach an analysis that already exists.
        var settings = new PhenomAfaSettings
        {
            AdjustableOverScan = AdjustableOverscan,
            SearchResolution = SearchDimensions,
            SearchDwell = SearchQuality,
            MeasureDwell = MeasureQuality,
            SearchThreshold = SearchThreshold,
            MeasureThreshold = MeasureThreshold,
            MorphologyRuleFile = MorphologyFileName,
            GuardBand = (float)GuardBand,
            AcceptLargeParticles = ShouldAcceptLargeParticles,
            MaxParticlesPerEField = MaxParticlesPerEField,
            DoEds = CollectEDS,
            EdsVectorFile = VectorFileName,
            EdsRuleFile = ClassRuleFileName,
            EdsFormat = (ThermoScientific.EDS.EDSResultFormatEnum)EDSResultFormat,
            ElementThreshold = ElementThreshold,
            MinimumEdsTime = TimeSpan.FromSeconds(MinEDS),
            MaximumEdsTime = TimeSpan.FromSeconds(MaxEDS),
            MinimumEdsCounts = (uint)MinEDSCounts,
            TargetEdsCounts = (uint)TargetCounts,
            RasterMode = RasterMode,
            DPerpStyle = (ThermoScientific.AFA.Enums.DPerpStyle)DPerpStyle,
            EnableFeretMax = EnableFeretMax,
            ForceSquareImages = ForceSquareImages,
            Brightness = Brightness,
            Contrast = Contrast,
        };

        // The settings are applied before the analysis is returned to the caller.
        analysis.SetupSettings(settings);
        return analysis;
    }

    /// <summary>
    /// The delay of int.MaxValue milliseconds, about 24.8 days, effectively never elapses; the
    /// pause ends only when the token is cancelled, and the returned task is then cancelled.
    /// </summary>
    protected override Task SystemAnalysisPause(CancellationToken token) =>
        // Wait until we've been cancelled
        Task.Delay(int.MaxValue, token);

    protected override float GetScanSpeedValue() =>
        StageImageQuality;
}
