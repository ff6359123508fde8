namespace RAFA.Tasks
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using Aspex.Internal.SDK.VirtualDevices;
    using Aspex.Internal.VirtualTasks;
    using static Aspex.Internal.VirtualDeviceExtension;

    /// <summary>
    /// The purpose of this class is to start the Autofocus routine. 
    /// </summary>
    public class PerformAutoFocus
    {
        /// <summary>
        /// Selects the search and stig modes written before the run; fixed for the life of the
        /// instance.
        /// </summary>
        private readonly AutoFocusType _type;

        /// <summary>
        /// Replaced on every run, so one instance should not run two autofocus operations at once.
        /// </summary>
        private TaskCompletionSource<AutoFocusResult> _tcs;

        private readonly VirtualDeviceTree _vdTree;

        /// <summary>
        /// Initializes a new instance of the <see cref="PerformAutoFocus"/> class.
        /// </summary>
        /// <param name="type">The AutoFocus type while performing autoFocus.</param>
        /// <param name="vdTree">Virtual Device Tree</param>
        public PerformAutoFocus(AutoFocusType type, VirtualDeviceTree vdTree)
        {
            _type = type;
            _vdTree = vdTree;
        }

        /// <summary>
        /// Runs the autofocus routine.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Returns the Autofocus result.</returns>
        public virtual async Task<AutoFocusResult> Execute(CancellationToken cancellationToken)
        {
            uint stigMode;
            uint searchMode;
            // Maps each autofocus type to a search mode and stig mode pair, for example
            // SearchingFineWithEdgeCheck writes search mode 2 and stig mode 1.
            switch (_type)
            {
                case AutoFocusType.Coarse:
                    searchMode = 0u;
                    stigMode = 0u;
                    break;
                case AutoFocusType.SearchingFine:
                    searchMode = 0u;
                    stigMode = 1u;
                    break;
                case AutoFocusType.SearchingFineWithEdgeCheck:
                    searchMode = 2u;
                    stigMode = 1u;
                    break;
                case AutoFocusType.CoarseWithZAdjustment:
                    searchMode = 0u;
                    stigMode = 2u;
                    break;
                default:
                    // Any type not listed here fails before any device is touched.
                    throw new System.ComponentModel.InvalidEnumArgumentException($"Uknown auto focus type value {_type}");
            }

            // Both modes are set and awaited before the run is requested, so the run starts with
            // the chosen settings.
            await _vdTree.VirtualOperator.AutoFocus.SearchMode.SetPosition(searchMode, cancellationToken);
            await _vdTree.VirtualOperator.AutoFocus.StigMode.SetPosition(stigMode, cancellationToken);

            return await RunAutoFocus(cancellationToken);
        }

        private Task<AutoFocusResult> RunAutoFocus(CancellationToken cancellationToken)
        {
            // The registration is not disposed, so a token cancelled later still calls Cancel;
            // Cancel then does nothing, as this run's result is already set. A token cancelled
            // already cancels this run here, before it is requested.
            var tcs = _tcs = new TaskCompletionSource<AutoFocusResult>();
            cancellationToken.Register(() => Cancel(tcs));
            if (tcs.Task.IsCanceled)
            {
                return tcs.Task;
            }

            // The handler is attached before the request so an early change of the task control is
            // not missed.
            _vdTree.VirtualOperator.AutoFocus.TaskControl.OnVDChanged += AutoFocusTaskChanged;
            _vdTree.VirtualOperator.AutoFocus.TaskControl.RequestedPos = 1;
            return _tcs.Task;
        }

        private void AutoFocusTaskChanged(VirtualDevice virtualDevice, VDEvents eventType)
        {
            if (eventType != VDEvents.VDActualValueChanged)
            {
                return;
            }

            // Any position other than 1 counts as finished, and the outcome is read from the
            // Result device rather than the task control.
            if (virtualDevice.EnginePos == 0u || virtualDevice.EnginePos != 1u)
            {
                _vdTree.VirtualOperator.AutoFocus.TaskControl.OnVDChanged -= AutoFocusTaskChanged;
                var result = (AutoFocusResult)(int)(_vdTree.VirtualOperator.AutoFocus.Result.EnginePos);
                _tcs.TrySetResult(result);
            }
        }

        private void Cancel(TaskCompletionSource<AutoFocusResult> tcs)
        {
            // Cleanup runs only if this call is what cancels the task, so a finished run is left
            // as it is.
            if (!tcs.TrySetCanceled())
            {
                return;
            }

            _vdTree.VirtualOperator.AutoFocus.TaskControl.OnVDChanged -= AutoFocusTaskChanged;
            // A stop is requested only while the task control still reports it is running.
            if (_vdTree.VirtualOperator.AutoFocus.TaskControl.EnginePos == 1u)
            {
                _vdTree.VirtualOperator.AutoFocus.TaskControl.RequestedPos = 0u;
            }

            _vdTree.VirtualOperator.AutoFocus.SearchMode.RequestedPos = 0u;
        }
    }
}
