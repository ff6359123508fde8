/*
 * Declares the shared vocabulary of the RAFA namespace. It holds enums for stub identifiers and
 * their run states, detector, connection, file and task categories, particle analysis outcomes,
 * logging levels and message type codes. It also holds delegate signatures for stub state, run
 * status, progress, stop request and stage field index notifications. Only the logging levels,
 * message types and resume styles carry explicit numbers. Every other enum takes implicit values
 * from 0 in declaration order, so reordering its members changes their values.
 */
using System;
using ThermoScientific.Logging;

namespace RAFA
{
    public enum AQCStub
    {
        A,
        B,
        C,
        D,
        E,
        F,
        G,
        H,
        I,
        J,
    }
    public enum AQCStubState
    {
        Incomplete,
        Empty,
        Complete,
        Active,
        Paused,
        Error,
        Stopped,
        Idle,
        SelectedIncomplete,
        SelectedComplete,
        SelectedEmpty,
        Aborted
    }
    public enum AnalysisGroupPropertyRule
    {
        ParticleCount,
        ParticleArea
    }
    public enum Connection
    {
        Connect,
        Disconnect
    }
    public enum DataFileType
    {
        Other,
        Recipe,
        StageFile
    }
    public enum DetectorType
    {
        SED,
        BSED
    }
    /// <summary>
    /// Gives a task's GUI read-only access to its parent's virtual device tree and RAFA recipe.
    /// </summary>
    public interface ITaskGUIParent
    {
        Aspex.Internal.SDK.VirtualDevices.VirtualDeviceTree VDTree { get; }
        RafaRecipe AdminFile { get; }
    }
    public enum LoggingLevel
    {
        /// <summary>
        /// Numbering starts at 1, so default(LoggingLevel), which is 0, matches no named level.
        /// </summary>
        None = 1,
        Default = 2,
        Verbose = 3,
        Loquacious = 4,
        Debug = 5
    }
    public enum ParticleAnalysisResult
    {
        CandidateFound,
        CentroidFound,
        AlreadyRecorder,
        FailedFill,
        FailedMorphology,
        NormalEDS,
        MaxEDS,
        NoEDS,
        FailedEDSMinCounts,
        RejectedByRule,
        UnexpectedProblem,
        None
    }
    public delegate void PassStateChanged(AQCStub pStubName, AQCStubState pNewState);
    public enum RAFAMessageTypes
    {
        /// <summary>
        /// Codes are explicit and sparse, so each member's value is fixed by its number rather than
        /// its position, and inserting a member shifts none of the others.
        /// </summary>
        recipeFileSend = 10004,
        recipeFileSendResponse = 10005,
        rafaStageFieldCollection = 10008,
        rafaCurrentStageField = 10009,
        rafaParticleClassTable = 10012,
        rafaSRAFAFileName = 10013,
        rafaSRAFAFileNameResponse = 10014,
        rafaSRAFAFileNames = 10015,
        rafaSRAFAFileNamesRequest = 10016,
        rafaStubsUsed = 10020,
        rafaStubStatusUpdate = 10022,
        rafaRunningSampleMessage = 10025,
        rafaFakeAFAFilePath = 10027,
        rafaProgressTxtFile = 10028,
        rafaQualityCheckTxtFile = 10029,
    }
    public static class RAFARun
    {
        /// <summary>
        /// This is the literal four-character text "null", not a null reference.
        /// </summary>
        public const string DEFAULT_STRING_VALUE = "null";
        public const string DEFAULT_RUNINFO_VALUE = "(none)";
    }
    public enum ResumeStyle
    {
        Task = 0,
        Stub = 1,
        StageField = 2
    }
    public enum RunStatusDataType
    {
        Initial,
        EField,
        RunStart,
        StageFieldEnd,
        RunSuccess,
        RunFailure,
        Overall,
        Pause
    }
    public enum SearchGridDimensionEnum
    {
        /// <summary>
        /// Implicit values run 0 to 5, with SixtyFour as 0 and TwentyFourtyEight as 5, so a cast to
        /// int gives the position and not the size the name spells.
        /// </summary>
        SixtyFour,
        OneTwentyEight,
        TwoFiftySix,
        FiveTwelve,
        TenTwentyFour,
        TwentyFourtyEight
    }
    public enum Source
    {
        Plugin,
        Streams,
        Manager,
        Task
    }
    public enum StageMoveResult
    {
        Succeeded,
        Failed
    }
    public enum TaskCategory
    {
        Analysis,
        Stage,
        Automated,
        System,
        ManufacturingCalibration
    }
    /// <summary>
    /// Carries an enum type and one of its values as an int, so a handler can read pEnumValue
    /// against pEnumType, along with a description and spare numeric slots.
    /// </summary>
    public delegate void TaskProgressFileDataHandler(Type pEnumType, int pEnumValue, string pDescription,
    float pSupplimentalFloat1, float pSupplimentalFloat2,
    int pSupplimentalInt1, int pSupplimentalInt2, uint pSupplimentalUint1);
    public delegate void TaskRequestRAFAStop(ThermoScientific.RAFA.ITask pSender,
        ThermoScientific.RAFA.Enums.TaskControl pRequestedControl);
    public delegate void TaskRunStatusDataHandler(RunStatusDataType pRunStatusDataType, string pCurrentRunFullName,
    int pRunNo, int pTileNumber, int pRunParticleCount);
    public delegate void TaskStageFieldIndChanged(ThermoScientific.RAFA.ITask pSender,
        int pOldStageFieldInd, int pNewStageFieldInd);
}
