using Aspex.Internal.SDK.VirtualDevices;
using ThermoScientific.AFA;
using Microsoft.Extensions.Logging;

namespace RAFA.Tasks
{
    /// <summary>
    /// Lists the auto-focus modes, from the coarse pass to the finer searching passes.
    /// </summary>
    public enum AutoFocusType
    {
        Coarse,
        SearchingFine,
        SearchingFineWithEdgeCheck,
        CoarseWithZAdjustment
    }
    /// <summary>
    /// Lets a task be given a stub, by name and index, or told to take the next one.
    /// </summary>
    public interface ICanUseAnalysisStub
    {
        bool UseNextStub { get; set; }
        string StubName { get; set; }
        uint StubIndex { get; set; }
    }
}
