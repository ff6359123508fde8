/*
 * Runs one timed EDS acquisition through the virtual device tree and keeps its results: the
 * spectrum, the 8-bit pixel video levels seen on the image stream, the dead-time percentage and,
 * when asked, a calibration fit. Execute saves the magnification, scan mode, desired time and
 * acquisition mode, subscribes to both message streams, points the scan at the centre pixel and
 * awaits EdsAcquire. Its finally block then unsubscribes and writes the saved settings back.
 * EdsAcquire turns the start/stop device into a task through _tcs. The position-change handler
 * completes that task, and CancelAcquire, run from the cancellation token, cancels it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using ThermoScientific.Logging;

using Aspex.Message;
using Aspex.Internal;
using Aspex.Internal.SDK;
using Aspex.Internal.SDK.VirtualDevices;

namespace RAFA.Tasks
{
    public class AcquireEds
    {
        private readonly RAFAPlugin _plugin;
        private readonly VirtualDeviceTree _vdTree;
        /// <summary>
        /// Acquisition length; Execute writes it to DesiredTime in milliseconds, so 2 s becomes
        /// 2000.
        /// </summary>
        private readonly TimeSpan _duration;
        private readonly bool _runCalibration;
        /// <summary>
        /// The four _previous fields are filled at the start of Execute and written back in its
        /// finally block.
        /// </summary>
        private float _previousDesiredTime;
        private Aspex.Internal.EDS.EdsAcquisitionMode _previousAcquisitionMode;
        private float _previousMag;
        private uint _previousScanMode;
        /// <summary>
        /// Set in EdsAcquire and disposed in Execute's finally block; if Execute fails before
        /// EdsAcquire runs, this is still the default registration, whose Dispose does nothing.
        /// </summary>
        private CancellationTokenRegistration _cancelRegistration;
        /// <summary>
        /// Shared with the device handler and CancelAcquire, which complete or cancel it from
        /// outside EdsAcquire.
        /// </summary>
        private TaskCompletionSource<AsyncVoid> _tcs;

        /// <summary>
        /// Each spectrum message overwrites bins from index 0, so this holds the latest spectrum; a
        /// message is expected to carry at most 2048 channels.
        /// </summary>
        public uint[] EDSSpectrum { get; private set; }
        public double DeadPercentTime { get; private set; }
        /// <summary>
        /// Grows by one entry for every 8-bit pixel message received while subscribed.
        /// </summary>
        public List<double> VideoLevels { get; private set; }
        /// <summary>
        /// Stays -1 unless Execute runs with calibration enabled.
        /// </summary>
        public float EdsCalibration { get; private set; }

        public AcquireEds(RAFAPlugin plugin, VirtualDeviceTree vdTree, TimeSpan duration, bool runCalibration = false)
        {
            EDSSpectrum = new uint[2048];
            VideoLevels = new List<double>();
            _plugin = plugin;
            _vdTree = vdTree;
            _duration = duration;
            _runCalibration = runCalibration;
            EdsCalibration = -1;
        }

        public async System.Threading.Tasks.Task Execute(CancellationToken token)
        {
            _previousMag = _vdTree.LocalDevices.Magnification.EngineValue.Quantity;
            _previousScanMode = _vdTree.VirtualSEM.Imaging.Scanning.ScanMode.Position;

            // Subscribing before acquisition starts means no early message is missed.
            _plugin.EDSStream.AllMessagesEvent += edsStream_AllMessagesEvent;
            _plugin.ImageStream.AllMessagesEvent += imageStream_QCAVGVideoLevel;

            _vdTree.VirtualSEM.Imaging.Scanning.ScanMode.RequestedPos = 2;

            // Integer division picks the centre: a 1024-pixel dimension gives position 511.
            _vdTree.VirtualSEM.Imaging.Scanning.ScanSelectH.RequestedPos = ((_vdTree.VirtualSEM.Imaging .Scanning.HPixelDim.EnginePos / 2) - 1);
            _vdTree.VirtualSEM.Imaging.Scanning.ScanSelectV.RequestedPos = ((_vdTree.VirtualSEM.Imaging.Scanning.VPixelDim.EnginePos / 2) - 1);

            _previousDesiredTime = _vdTree.VirtualSEM.EDS.DesiredTime.Value.Quantity;
            _previousAcquisitionMode = (Aspex.Internal.EDS.EdsAcquisitionMode)_vdTree.VirtualSEM.EDS.AcquisitionMode.Position;

            try
            {
                await _vdTree.VirtualSEM.EDS.DesiredTime.SetValue((float)_duration.TotalMilliseconds, 0.1);
                await _vdTree.VirtualSEM.EDS.AcquisitionMode.SetPosition(0);

                // Calibration is switched on before acquisition so the fit covers this spectrum.
                if (_runCalibration)
                {
                    _vdTree.LocalDevices.EnableEDSCalibration.RequestedPos = 1;
                }

                await EdsAcquire(token);

                // Read only after the start/stop device has returned to 0.
                DeadPercentTime = _vdTree.VirtualSEM.EDS.DeadPercent.EngineValue.Quantity;
                if (_runCalibration)
                {
                    EdsCalibration = _vdTree.LocalDevices.EDSCalibrationFit.Value.Quantity;
                }
            }
            finally
            {
                // Runs on success, cancellation and exceptions; unsubscribing first stops further
                // messages from changing the results. The restores below are plain requests and
                // are not awaited.
                _plugin.ImageStream.AllMessagesEvent -= imageStream_QCAVGVideoLevel;
                _plugin.EDSStream.AllMessagesEvent -= edsStream_AllMessagesEvent;
                _cancelRegistration.Dispose();

                _vdTree.LocalDevices.EnableEDSCalibration.RequestedPos = 0;
                _vdTree.VirtualSEM.Imaging.Scanning.ScanMode.RequestedPos = _previousScanMode;
                _vdTree.LocalDevices.Magnification.RequestedValue = _previousMag;
                _vdTree.VirtualSEM.EDS.DesiredTime.RequestedValue = _previousDesiredTime;
                _vdTree.VirtualSEM.EDS.AcquisitionMode.RequestedPos = (uint)_previousAcquisitionMode;
            }
        }

        /// <summary>
        /// The returned task completes when the device reports stop. It is cancelled if the token
        /// was already set or fires later.
        /// </summary>
        private System.Threading.Tasks.Task EdsAcquire(CancellationToken token)
        {
            _tcs = new TaskCompletionSource<AsyncVoid>();
            _cancelRegistration = token.Register(CancelAcquire);

            if (token.IsCancellationRequested)
            {
                _tcs.SetCanceled();
            }
            else
            {
                // The handler is attached before the start request so the return to 0 cannot be
                // missed.
                _vdTree.VirtualSEM.EDS.EDSStartStop.OnVDChanged += EDSStartStopOnOnVDChanged;
                _vdTree.VirtualSEM.EDS.EDSStartStop.RequestedPos = 1;
            }

            return _tcs.Task;
        }

        /// <summary>
        /// Ignores every event except a position change to 0, then detaches itself. TrySetResult
        /// does nothing if cancellation already finished the task.
        /// </summary>
        private void EDSStartStopOnOnVDChanged(VirtualDevice edsStartStop, VDEvents eventType)
        {
            if (eventType == VDEvents.VD_POS_CHANGED_TO && edsStartStop.Position == 0)
            {
                _vdTree.VirtualSEM.EDS.EDSStartStop.OnVDChanged -= EDSStartStopOnOnVDChanged;
                _tcs.TrySetResult(new AsyncVoid());
            }
        }

        /// <summary>
        /// Detaches the completion handler first so the forced stop is not reported as success. It
        /// then waits for the stop, and cancelling _tcs makes Execute's await throw a cancellation
        /// exception.
        /// </summary>
        private async void CancelAcquire()
        {
            _vdTree.VirtualSEM.EDS.EDSStartStop.OnVDChanged -= EDSStartStopOnOnVDChanged;
            await _vdTree.VirtualSEM.EDS.EDSStartStop.SetPosition(0);
            _tcs.TrySetCanceled();
        }

        // Handles every image stream message and collects pixel video levels for the QC map average
        private void imageStream_QCAVGVideoLevel(object msg, Type type)
        {
            if (type == typeof(Aspex.Message._MSAImagePixel8))
            {
                var Image8Msg = (Aspex.Message._MSAImagePixel8)msg;
                VideoLevels.Add((double)Image8Msg.mPixel);
            }
        }

        private void RecieveEDSEvent(_EDSSpectrumDataMessage edsData)
        {
            for (int i = 0; i < edsData.Spectrum.Length; ++i)
            {
                EDSSpectrum[i] = edsData.Spectrum[i];
            }
        }

        #region Event decleration and handlers for recipt of Messages

        /// <summary>
        /// Only spectrum messages are passed on; all other stream traffic is ignored.
        /// </summary>
        private void edsStream_AllMessagesEvent(object msg, Type type)
        {
            if (type == typeof(_EDSSpectrumDataMessage))
            {
                RecieveEDSEvent((_EDSSpectrumDataMessage)msg);
            }
        }

        #endregion
    }
}
