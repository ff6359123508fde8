/*
 * Switches the EDS XIA mode on a virtual device tree and completes the returned task once IAState
 * reports an Open event at position 0. Each Execute call replaces the stored completion source and
 * registration, so an instance follows one change at a time.
 */
using System.Threading;
using System.Threading.Tasks;
using Aspex.Internal.SDK.VirtualDevices;
using Aspex.Internal;


namespace RAFA.Tasks
{
    public class SetEdsXiaMode
    {
        private readonly VirtualDeviceTree _vdTree;
        private readonly XIAMode _desiredMode;
        private TaskCompletionSource<AsyncVoid> _tcs;
        private CancellationTokenRegistration _registration;

        public SetEdsXiaMode(VirtualDeviceTree vdTree, XIAMode desiredMode)
        {
            _vdTree = vdTree;
            _desiredMode = desiredMode;
        }

        public System.Threading.Tasks.Task Execute(CancellationToken cancellation)
        {
            var position = (uint) _desiredMode;
            // If the mode already matches, no request is sent and a completed task is returned.
            if (_vdTree.VirtualSEM.EDS.IAMode.Position == position)
            {
                return TaskHelper.FinishedTask;
            }

            _tcs = new TaskCompletionSource<AsyncVoid>();
            // Registering on an already cancelled token runs OnCancelled at once, which is why the
            // subscription and request are skipped in that case.
            _registration = cancellation.Register(OnCancelled);
            if (!cancellation.IsCancellationRequested)
            {
                _vdTree.VirtualSEM.EDS.IAState.OnVDChanged += IaStateOnOnVDChanged;
                _vdTree.VirtualSEM.EDS.IAMode.RequestedPos = position;
            }

            return _tcs.Task;
        }

        private void OnCancelled()
        {
            _vdTree.VirtualSEM.EDS.IAState.OnVDChanged -= IaStateOnOnVDChanged;
            _tcs.TrySetCanceled();
        }

        private void IaStateOnOnVDChanged(VirtualDevice virtualDevice, VDEvents eventType)
        {
            if (eventType == VDEvents.Open && virtualDevice.Position == 0)
            {
                _vdTree.VirtualSEM.EDS.IAState.OnVDChanged -= IaStateOnOnVDChanged;
                _registration.Dispose();
                _tcs.TrySetResult(new AsyncVoid());
            }
        }
    }
}
