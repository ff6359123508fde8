// Stand-in for the host SDK's task contracts (ThermoScientific.RAFA): the interfaces through which the
// host drives a plug-in's tasks, with the members the plug-in implements and calls. Where the sources name a
// control or status two ways (Stop, Report), both names share it.
using ThermoScientific.Localization;
using ThermoScientific.RAFA.Enums;

namespace ThermoScientific.RAFA
{
    public delegate void TaskStatusHandler(ITaskStatus sender, TaskStatus status, object message);

    public interface ITaskStatus
    {
        TaskStatus CurrentStatus { get; }
        event TaskStatusHandler OnTaskStatus;
    }

    public interface ITaskControl
    {
        bool Control(TaskControl pControl, object pData);
    }

    public interface ITask : ITaskStatus, ITaskControl
    {
        LocalizedString LocalizedName { get; }
        int ID { get; set; }
        bool StopOnFailure { get; set; }
        int TimeOutValue { get; }
        TaskStyle Style { get; set; }
        bool UseStub { get; }
        string StubName { get; set; }
        bool UseStubIndex { get; }
        uint StubIndex { get; set; }
        bool IsQC { get; set; }
        bool IsAnalyzeStagePointTaskBase { get; set; }
        void Wipe(object data = null);
    }

    public interface IUnregisterEvents
    {
        void UnregisterEvents();
    }
}

namespace ThermoScientific.RAFA.Enums
{
    /// <summary>Tasks written against the older vocabulary (Init, Run, Stop, Terminate) name the same values.</summary>
    public enum TaskStatus
    {
        Uninitialized, Loading, Loaded, Starting, Started, Pausing, Paused,
        Aborting, Aborted, Unloading, Unloaded, Succeeded, Failed,
        Initializing = Loading, Initialized = Loaded, Running = Started, Stopping = Aborting, Stopped = Aborted
    }

    public enum TaskControl { Load, Start, Resume, Pause, Abort, StatusReport, Unload, Restart, Init = Load, Run = Start, Stop = Abort, Terminate = Unload, Report = StatusReport }

    public enum TaskStyle { Undefined, Startup, EveryTime, Run, Shutdown, Spot, TimedActive }
}
