// Stand-in for the host SDK's routine outcomes (Aspex.Internal.VirtualTasks): what the instrument's auto-video
// routine leaves in its Status device when it ends.
namespace Aspex.Internal.VirtualTasks
{
    public enum AutoVideoStatus { Succeeded, TerminatedUnexpectedly, OutOfRange, FailedToConverge, UserSetupError, CalibrationError, TooNoisy, NoBSED }
}
