namespace RAFA.Tasks
{
    using System.Threading;
    using System.Threading.Tasks;
    using Aspex.Internal.SDK.VirtualDevices;
    using Aspex.Internal.VirtualTasks;
    using static Aspex.Internal.VirtualDeviceExtension;

    /// <summary>
    /// Performs an autofocus at a specific mag.
    /// </summary>
    public class PerformMagnifiedAutoFocus : PerformAutoFocus
    {
        /// <summary>
        /// Magnification the autofocus runs at before the earlier value is restored.
        /// </summary>
        private readonly float _mag;
        private readonly VirtualDeviceTree _vdTree;

        /// <summary>
        /// Initializes a new instance of the <see cref="PerformMagnifiedAutoFocus"/> class.
        /// </summary>
        /// <param name="mag">Executes the autofocus the passed mag.</param>
        /// <param name="type">The AutoFocus type while performing autoFocus.</param>
        /// <param name="vdTree">Virtual Device Tree</param>
        public PerformMagnifiedAutoFocus(float mag, AutoFocusType type, VirtualDeviceTree vdTree)
            : base(type, vdTree)
        {
            _mag = mag;
            _vdTree = vdTree;
        }

        /// <summary>
        /// Execute the autofocus.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Returns the Autofocus result.</returns>
        public override async Task<AutoFocusResult> Execute(CancellationToken cancellationToken)
        {
            // Read before the change so it can be written back afterwards.
            var previousMag = _vdTree.LocalDevices.Magnification.EngineValue.Quantity;
            await _vdTree.LocalDevices.Magnification.SetValue(_mag, cancellationToken: cancellationToken);

            // The earlier magnification is requested again whether the autofocus succeeds, fails
            // or is cancelled.
            try
            {
                return await base.Execute(cancellationToken);
            }
            finally
            {
                // Only the requested value is set here; the restore is not awaited.
                _vdTree.LocalDevices.Magnification.RequestedValue = previousMag;
            }
        }
    }
}
