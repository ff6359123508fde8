// Stand-in for the host SDK's focusing: the outcome of the instrument's auto-focus routine
// (Aspex.Internal.VirtualTasks) and the phased image focus search (Aspex.Algorithms.Focusing), which probes
// working distances, scores each with the sharpness its caller measures and narrows the range phase by phase.
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Aspex.Internal.VirtualTasks
{
    /// <summary>What the auto-focus routine leaves in its Result device.</summary>
    public enum AutoFocusResult { Success, Failure, NotEnoughSignal }
}

namespace Aspex.Algorithms.Focusing
{
    public class PhasedImageAutoFocus
    {
        /// <summary>Each phase scans finer and averages more than the one before.</summary>
        private static readonly (uint Resolution, uint Averaging)[] Phases = { (128, 1), (128, 2), (256, 2), (256, 4) };
        private const int Probes = 5;
        private readonly Func<uint, Task> _setResolution, _setAveraging;
        private readonly Func<float, CancellationToken, Task<float>> _sharpness;

        public PhasedImageAutoFocus(Func<uint, Task> setResolution, Func<uint, Task> setAveraging, Func<float, CancellationToken, Task<float>> sharpnessOfWorkingDistance)
        {
            _setResolution = setResolution;
            _setAveraging = setAveraging;
            _sharpness = sharpnessOfWorkingDistance;
        }

        public Action<string> RecordMessage { get; set; }

        /// <summary>
        /// Searches range (centred on the working distance) in phases of evenly spaced probes; each phase keeps the
        /// probe spacing either side of its sharpest probe. Returns the sharpest working distance, or null when
        /// every probe of a phase measured the same sharpness (nothing to focus on).
        /// </summary>
        public async Task<float?> RunFocus(float workingDistance, float range, CancellationToken token)
        {
            float low = workingDistance - range / 2, high = workingDistance + range / 2, best = workingDistance;
            for (int phase = 0; phase < Phases.Length; phase++)
            {
                await _setResolution(Phases[phase].Resolution);
                await _setAveraging(Phases[phase].Averaging);
                float step = (high - low) / (Probes - 1), bestSharpness = float.MinValue, worstSharpness = float.MaxValue;
                for (int i = 0; i < Probes; i++)
                {
                    token.ThrowIfCancellationRequested();
                    float sharpness = await _sharpness(low + i * step, token);
                    if (sharpness > bestSharpness) { bestSharpness = sharpness; best = low + i * step; }
                    worstSharpness = Math.Min(worstSharpness, sharpness);
                }
                if (bestSharpness <= worstSharpness)
                    return null;
                RecordMessage?.Invoke(string.Format(CultureInfo.InvariantCulture, "Phase {0}: sharpest at {1:0.###} in {2:0.###} to {3:0.###}", phase + 1, best, low, high));
                low = best - step;
                high = best + step;
            }
            return best;
        }
    }
}
