// Stand-in for the host SDK's enumerations (ThermoScientific.AFA.Enums, Aspex.Internal.EDS, Aspex.Internal.SDK,
// Aspex.Internal): microscope models, stage movement owners, DPerp measuring styles, degauss positions, EDS
// detectors and IA modes and system states. Where the sources name one value two ways, both names share it.
namespace ThermoScientific.AFA.Enums
{
    public enum SEMModelType
    {
        Unknown, Inspect, FEI255, Desktop, Phenom, PHENOM = Phenom, PhenomPure, PhenomProSuite, S_PHENOM_Pro, PhomFP,
        SydaLia, SydaLiaMicrogel, DSEM, Apreo, APREO = Apreo, Apreo2, Aquilos, CFESEM, CLARIOS, F50, FEICQuanta, FEIFIB, FIB,
        Harmony, Helios, Hyperion, IFEG, LeoFIB, Nova, Quanta, QUANTA = Quanta, Quattro, S_TEN_0, S_TEN_1, S_TEN_2,
        ThermalFieldEmitter, Versa, VolumeScope, XFEG, Xltomo
    }

    public enum AFAMovement { AFAMovement__None, AFAMovement_RAFA_Stage }

    public enum DPerpStyle { Classic, Mic }

    public enum DegaussPos { Degauss_ReadyForDegauss, Degauss_DegaussFinished }
}

namespace Aspex.Internal.EDS
{
    public enum EDSDetectorType { None, Unknown, EDSDETECTOR_UNKNOWN = Unknown, Xia }
}

namespace Aspex.Internal.SDK
{
    public enum SEMState { Off, Standby, On }

    /// <summary>Where the sample holder stands.</summary>
    public enum PhenomState { SampleExchangePosition = 10, Hovered = 11 }
}

namespace Aspex.Internal
{
    public enum XIAMode { Fast, Medium, Slow }
}
