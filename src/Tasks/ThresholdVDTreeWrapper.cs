/*
 * Keeps a Threshold's X and Y in step with two virtual devices in both directions. Setting X or Y
 * writes the threshold and the RequestedPos of the lower or upper device. A PositionChange event
 * from a device copies its EnginePos into the threshold and raises the matching property change.
 * Device events reach the wrapper only between RegisterVDTreeHandlers and
 * UnregisterVDTreeHandlers.
 */
using System;
using Aspex.Internal.SDK.VirtualDevices;
using ThermoScientific.AFA;
using ThermoScientific.Image;
using ThermoScientific.Utils;

namespace RAFA.Tasks
{
    public class ThresholdVDTreeWrapper : Notifies
    {
        private readonly Threshold _threshold;
        private readonly VirtualDevice _lowerThresholdDevice;
        private readonly VirtualDevice _upperThresholdDevice;

        public Threshold Threshold => _threshold;

        public int X
        {
            get => _threshold.X;

            set
            {
                _threshold.X = value;
                UpdateDeviceRequestedValue(_lowerThresholdDevice, value);
                OnPropertyChanged();
            }
        }

        public int Y
        {
            get => _threshold.Y;

            set
            {
                _threshold.Y = value;
                UpdateDeviceRequestedValue(_upperThresholdDevice, value);
                OnPropertyChanged();
            }

        }

        public ThresholdVDTreeWrapper(Threshold threshold, VirtualDevice lowerThresholdDevice, VirtualDevice upperThresholdDevice)
        {
            _threshold = threshold ?? throw new ArgumentNullException(nameof(threshold));
            _lowerThresholdDevice = lowerThresholdDevice;
            _upperThresholdDevice = upperThresholdDevice;
        }

        public void RegisterVDTreeHandlers()
        {
            // Removing before adding leaves exactly one subscription per device however often this
            // is called, so no event is handled twice.
            _lowerThresholdDevice.OnVDChanged -= LowerThresholdOnOnVdChanged;
            _upperThresholdDevice.OnVDChanged -= UpperThresholdOnOnVdChanged;
            _lowerThresholdDevice.OnVDChanged += LowerThresholdOnOnVdChanged;
            _upperThresholdDevice.OnVDChanged += UpperThresholdOnOnVdChanged;
        }

        public void UnregisterVDTreeHandlers()
        {
            _lowerThresholdDevice.OnVDChanged -= LowerThresholdOnOnVdChanged;
            _upperThresholdDevice.OnVDChanged -= UpperThresholdOnOnVdChanged;
        }

        private void LowerThresholdOnOnVdChanged(VirtualDevice virtualDevice, VDEvents eventType)
        {
            if (eventType != VDEvents.PositionChange) return;

            // Writes the field directly rather than through X, so a value that came from the
            // device is not requested back to it.
            _threshold.X = (int)virtualDevice.EnginePos;

            OnPropertyChanged(nameof(X));
        }

        private void UpperThresholdOnOnVdChanged(VirtualDevice virtualDevice, VDEvents eventType)
        {
            if (eventType != VDEvents.PositionChange) return;

            _threshold.Y = (int)virtualDevice.EnginePos;

            OnPropertyChanged(nameof(Y));
        }

        /// <summary>
        /// Pushes the current threshold to both devices and raises X and Y changes even when the
        /// values are unchanged.
        /// </summary>
        public void CopyThresholdsToVDTree()
        {
            UpdateDeviceRequestedValue(_lowerThresholdDevice, _threshold.X);
            OnPropertyChanged(nameof(X));

            UpdateDeviceRequestedValue(_upperThresholdDevice, _threshold.Y);
            OnPropertyChanged(nameof(Y));
        }

        private void UpdateDeviceRequestedValue(VirtualDevice device, int newValue)
        {
            // In an unchecked context a negative value wraps, so -1 becomes 4294967295.
            device.RequestedPos = (uint)newValue;
        }
    }
}
