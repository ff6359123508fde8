/*
 * Gathers rows from the plugin's OnImageRow event into a square byte buffer and completes a task
 * with a GrayscaleBitmap once a set number of frames has been scanned. Execute checks cancellation
 * and beam state, subscribes to the event, then asks the SEM to acquire. Each row passes through
 * PluginOnOnImageRow into ProcessImageRow, which spots a new frame when the first row number it
 * saw comes round again. Completion or cancellation unsubscribes and settles the task.
 */
using System;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using Aspex.Internal.SDK.VirtualDevices;
using Aspex.Message;
using FEI.Common.CrashHandling;
using Microsoft.Extensions.Logging;
using RAFA.Properties;
using ThermoScientific.Image;
using ThermoScientific.Logging;

namespace RAFA
{
    public class RafaStageImageRequest: IDisposable
    {
        private readonly ILogger<RafaStageImageRequest> _logger = LoggerManager.Create<RafaStageImageRequest>();
        private readonly TaskCompletionSource<GrayscaleBitmap> _taskCompletionSource;
        private readonly RAFAPlugin _plugin;
        private readonly VirtualDeviceTree _vdTree;
        private CancellationToken _cancelToken;
        private byte[] _currentImage = new byte[0];
        private readonly int _maxNoOfFrames;
        private bool _acquiringImage;
        private int _currentImageDim;
        private int _noOfFrames;
        /// <summary>
        /// -1 means no row has been seen yet, so the next row becomes the frame's reference row.
        /// </summary>
        private int _startRow = -1;
        private bool _disposed;

        public RafaStageImageRequest(RAFAPlugin plugin, bool ensureGoodImage = true, CancellationToken? cancelToken = null)
        {
            _vdTree = RAFAPlugin.VDTree;
            _plugin = plugin;
            _cancelToken = cancelToken ?? CancellationToken.None;
            _taskCompletionSource = new TaskCompletionSource<GrayscaleBitmap>();


            if (_vdTree.SparkyConfiguration.Calibration.SEMModel.EnginePos == (uint)SEMModel.Enum.swi_590191357)//Model == Hydra-Bio
            {
                // On this model the frame count comes from the current scan speed value instead of
                // the ensureGoodImage choice.
                _maxNoOfFrames = (int) _vdTree.VirtualSEM.Imaging.Scanning.ScanSpeed.Val;
            }
            else
            {
                _maxNoOfFrames = ensureGoodImage ? 2 : 1;
            }
            _logger.LogDebug($"New RAFA Stage Image request [Ensure good image: {ensureGoodImage}, Max number of frames: {_maxNoOfFrames}]");


        }

        private void ProcessImageRow(_MSAImageRow8 imgData)
        {
            //first frame check
            if (_startRow == -1)
            {
                _startRow = imgData.mRowNum;
                _logger.LogDebug("Starting frame 0");
            }
            else if (_startRow == imgData.mRowNum)
            {
                _noOfFrames++;
                _logger.LogDebug($"Starting frame {_noOfFrames}");

                // With a maximum of 2, the first row r sets the start. The second arrival of r
                // makes the count 1, and the next pass writes over the buffer. The third arrival
                // of r makes it 2, so the bitmap is built and that row is not written.
                if (_noOfFrames == _maxNoOfFrames)
                {
                    var image = new GrayscaleBitmap(_currentImage, _currentImageDim, _currentImageDim);
                    ImageReceived(image);
                    return;
                }
            }

            // The image is taken as square, with height equal to row length. A change of length
            // throws away the buffer and restarts frame counting.
            if (_currentImageDim != imgData.mRowLen)
            {
                _currentImageDim = imgData.mRowLen;
                _currentImage = new byte[_currentImageDim * _currentImageDim];
                _noOfFrames = 0;
                _startRow = -1;
                _logger.LogDebug($"Image resize [Dim: {_currentImageDim}]");
            }

            for (int i = 0; i < imgData.byteArray.Length; i++)
            {
                // The row is copied at offset row number times row length. For example, row 3 of a
                // 512-wide image starts at index 1536.
                _currentImage[imgData.mRowNum * imgData.mRowLen + i] = imgData.byteArray[i];
            }
        }

        public Task<GrayscaleBitmap> Execute()
        {
            // If the token is already cancelled, Register runs Cancelled at once. TrySetCanceled
            // below then just finds the task already settled.
            _cancelToken.Register(Cancelled);

            if (_cancelToken.IsCancellationRequested)
            {
                _taskCompletionSource.TrySetCanceled();
                _logger.LogDebug("Task cancelled");
                return _taskCompletionSource.Task;
            }

            if (_vdTree.VirtualSEM.MainOnOff.EnginePos == 1)
            {
                _logger.LogDebug("Beam is turned on, register to OnImageRow event.");
                _plugin.OutputRecord.LogMessage("ImageRequest", "Task requesting image");

                // The handler is subscribed before acquisition is requested, so rows that arrive
                // right after the request are not missed.
                _plugin.OnImageRow += PluginOnOnImageRow;

                _vdTree.VirtualSEM.Imaging.AcquireImage.RequestedPos = 1;
                _acquiringImage = true;
            }
            else
            {
                _logger.LogDebug("Attempting to request image when beam is turned off!");
                // With the beam off, the returned task is already faulted and no rows are ever
                // handled.
                _taskCompletionSource.SetException(new ApplicationException("Attempting to request image when beam is turned off!"));
            }
            return _taskCompletionSource.Task;
        }


        private void PluginOnOnImageRow(_MSAImageRow8 pNewRow)
        {
            try
            {
                // Rows are ignored once cancellation is requested, or before acquisition has been
                // started.
                if (!_cancelToken.IsCancellationRequested && _acquiringImage)
                {
                    ProcessImageRow(pNewRow);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "RAFA: Problem constructing stage field image.");
                _plugin.PublishString(LogLevel.Error, Resources.ResourceManager.GetLocalizatedString("RafaPlugin_ProblemConstructingStageFieldImage"));
                UnhandledExceptionFactory.SaveToFile(ex);
            }
        }

        private void Cancelled()
        {
            _logger.LogDebug("Unregister from OnImageRow event.");
            _plugin.OnImageRow -= PluginOnOnImageRow;
            _logger.LogDebug("Task cancelled");

            _plugin.OutputRecord.LogMessage("ImageRequest", "Task receiving image");
            // TrySet is used so that whichever of cancellation or completion comes first settles
            // the task, and the other does nothing.
            _taskCompletionSource.TrySetCanceled();
        }

        private void ImageReceived(GrayscaleBitmap pImage)
        {
            _logger.LogDebug("Unregister from OnImageRow event.");
            _plugin.OnImageRow -= PluginOnOnImageRow;
            _logger.LogDebug("Task finished");

            _plugin.OutputRecord.LogMessage("ImageRequest", "Task receiving image");
            // The task resolves with the bitmap built from the current buffer.
            _taskCompletionSource.TrySetResult(pImage);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the managed image buffer is released, and only on the explicit Dispose path. The
        /// finalizer path just marks the object as disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                _currentImage = null;
            }

            _disposed = true;
        }

        ~RafaStageImageRequest()
        {
            Dispose(disposing: false);
        }
    }
}
