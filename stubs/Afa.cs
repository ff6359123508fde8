// Stand-in for the host SDK's feature-analysis engines (Aspex.Internal.AFA), the locator through which a task
// finds the engine the instrument offers (Aspex.Internal.SDK) and the EDS settings' enumerations
// (ThermoScientific.EDS). The instrument registers its Phenom engine (see VirtualDevices.cs).
using System;
using System.Collections.Generic;
using ThermoScientific.AFA.Enums;
using ThermoScientific.EDS;
using ThermoScientific.Image;

namespace Aspex.Internal.AFA
{
    public interface IAfaAnalysis
    {
        /// <summary>
        /// Analyses the field under the beam; the particles found arrive on the host's image stream. Ends true when the
        /// field is done or the token stopped it, false when the instrument paused the analysis.
        /// </summary>
        System.Threading.Tasks.Task<bool> AnalyzeField(System.Threading.CancellationToken token);
    }

    public interface IPhenomAfaAnalysis : IAfaAnalysis
    {
        void SetupSettings(PhenomAfaSettings settings);
    }

    public class PhenomAfaSettings
    {
        public bool AdjustableOverScan { get; set; }
        public int SearchResolution { get; set; }
        public int SearchDwell { get; set; }
        public int MeasureDwell { get; set; }
        public Threshold SearchThreshold { get; set; }
        public Threshold MeasureThreshold { get; set; }
        public string MorphologyRuleFile { get; set; }
        public float GuardBand { get; set; }
        public bool AcceptLargeParticles { get; set; }
        public int MaxParticlesPerEField { get; set; }
        public bool DoEds { get; set; }
        public string EdsVectorFile { get; set; }
        public string EdsRuleFile { get; set; }
        public EDSResultFormatEnum EdsFormat { get; set; }
        public double ElementThreshold { get; set; }
        public TimeSpan MinimumEdsTime { get; set; }
        public TimeSpan MaximumEdsTime { get; set; }
        public uint MinimumEdsCounts { get; set; }
        public uint TargetEdsCounts { get; set; }
        public int RasterMode { get; set; }
        public DPerpStyle DPerpStyle { get; set; }
        public bool EnableFeretMax { get; set; }
        public bool ForceSquareImages { get; set; }
        public int Brightness { get; set; }
        public int Contrast { get; set; }
    }
}

namespace Aspex.Internal.SDK
{
    /// <summary>The engines the instrument offers, registered by the host under the interface they serve.</summary>
    public static class VirtualTaskLocator
    {
        private static readonly Dictionary<Type, Func<object>> Factories = new Dictionary<Type, Func<object>>();

        public static void Register<T>(Func<T> factory) where T : class
        {
            lock (Factories) Factories[typeof(T)] = factory;
        }

        public static T Locate<T>() where T : class
        {
            lock (Factories)
                return Factories.TryGetValue(typeof(T), out var factory) ? (T)factory() : throw new InvalidOperationException("No " + typeof(T).Name + " is registered.");
        }
    }
}

namespace ThermoScientific.EDS
{
    public enum EDSResultFormatEnum { Counts, NormalizedCounts, KRatio, NormalizedKRatio, WeightPercentages, AtomicPercentages }

    /// <summary>Where EDS is collected on a particle found by the CFA technique.</summary>
    public enum CfaRasterMode { Point, Interior, Area, Feret }

    /// <summary>Where EDS is collected on a particle found by the RCA technique.</summary>
    public enum RcaRasterMode { Point, Interior, Chord, Perimeter, Feret }
}
