// Stand-in for the host SDK's virtual devices (Aspex.Internal.SDK.VirtualDevices): the instrument is a
// device and is not rebuilt. A request becomes the engine value after a short delay on the instrument's
// own event thread and raises the change events the plug-in waits for; a device marked Stuck answers
// with its old value. Operator routines run and come back idle with a steerable outcome (the EDX calibration with
// the one its spectrum gives). The instrument scans images of a generated sample onto the host's image stream,
// runs its auto-focus and particle-search routines on that sample and answers a stage overview request. Its EDS
// detector acquires spectra of the sample's elements on its (steerably drifting) energy scale.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Aspex.Internal.SDK.VirtualDevices
{
    /// <summary>The SDK names one change event several ways; they share its value here.</summary>
    public enum VDEvents
    {
        VD_EVENT_ENGINEVAL_CHANGED = 0,
        EngineValue = 0, EngineValueChange = 0, VDActualValueChanged = 0, VD_ENGINE_POS_CHANGED_TO = 0,
        VD_POS_CHANGED_TO = 0, PositionChange = 0, Curr = 0, Open = 0, Progress = 0, Action = 0, RealTimeDataChange = 0,
        RequestedPosChange = 1
    }

    public enum ValueUnit { PIXEL, MICROMETERS }

    public class VDValue
    {
        private readonly VirtualDevice _device;
        internal VDValue(VirtualDevice device) { _device = device; }
        public float Quantity => _device.Val;
        /// <summary>Display widths are kept in micrometres; a pixel is one micrometre at magnification 1.</summary>
        public double QtyAsUnit(ValueUnit unit) => _device.Val;
    }

    /// <summary>Runs the instrument's answers one after another, in the order they fall due.</summary>
    public sealed class InstrumentClock
    {
        private readonly SortedList<(DateTime, long), Action> _due = new SortedList<(DateTime, long), Action>();
        private long _seq;

        public InstrumentClock()
        {
            new Thread(Loop) { IsBackground = true, Name = "Instrument" }.Start();
        }

        public void After(int milliseconds, Action action)
        {
            lock (_due)
            {
                _due.Add((DateTime.UtcNow.AddMilliseconds(milliseconds), _seq++), action);
                Monitor.Pulse(_due);
            }
        }

        private void Loop()
        {
            while (true)
            {
                Action next;
                lock (_due)
                {
                    while (_due.Count == 0 || _due.Keys[0].Item1 > DateTime.UtcNow)
                        Monitor.Wait(_due, _due.Count == 0 ? Timeout.Infinite : Math.Max(1, (int)(_due.Keys[0].Item1 - DateTime.UtcNow).TotalMilliseconds));
                    next = _due.Values[0];
                    _due.RemoveAt(0);
                }
                try { next(); }
                catch (Exception e) { Console.Error.WriteLine("Instrument: an event handler threw: " + e); }
            }
        }
    }

    public class VirtualDevice
    {
        public delegate void OnVDChangedType(VirtualDevice virtualDevice, VDEvents eventType);
        public event OnVDChangedType OnVDChanged;

        private readonly InstrumentClock _clock;
        private float _engine, _requested;
        private bool _onItsWay;

        public VirtualDevice(InstrumentClock clock, string name, float initial = 0)
        {
            _clock = clock;
            Name = name;
            _engine = _requested = initial;
            EngineValue = new VDValue(this);
        }

        public string Name { get; }
        /// <summary>A stuck device answers every request with the value it already has.</summary>
        public bool Stuck { get; set; }
        /// <summary>What a request does; by default the engine takes the requested value.</summary>
        public Action<VirtualDevice, float> Follow { get; set; }
        public int ResponseMilliseconds { get; } = 5;

        public VDValue EngineValue { get; }
        public VDValue Value => EngineValue;
        public float Val => _engine;
        public uint EnginePos => (uint)_engine;
        public uint Position => EnginePos;
        public uint MaxPos { get; set; } = 1;

        public float RequestedValue { get => _requested; set => Request(value); }
        public uint RequestedPos { get => (uint)_requested; set => Request(value); }
        /// <summary>What the device is going to: the last request while the instrument has not answered it, else the engine value.</summary>
        public float Coming => _onItsWay ? _requested : _engine;

        private void Request(float value)
        {
            _requested = value;
            _onItsWay = true;
            _clock.After(0, () => Raise(VDEvents.RequestedPosChange));
            if (Follow != null)
                Follow(this, value);
            else
                _clock.After(ResponseMilliseconds, () => SetEngine(value));
        }

        /// <summary>The instrument's own report of a new value; a stuck device reports its old one.</summary>
        public void SetEngine(float value)
        {
            if (!Stuck)
                _engine = value;
            _onItsWay = false;
            Raise(VDEvents.VD_EVENT_ENGINEVAL_CHANGED);
        }

        public void After(int milliseconds, Action action) => _clock.After(milliseconds, action);

        private void Raise(VDEvents e) => OnVDChanged?.Invoke(this, e);
    }
}

namespace Aspex.Internal
{
    using System.Threading.Tasks;
    using Aspex.Internal.SDK.VirtualDevices;

    /// <summary>Awaitable requests and waits on a device.</summary>
    public static class VirtualDeviceExtension
    {
        public static Task WaitForValue(this VirtualDevice device, float value, float tolerance = 1e-3f, CancellationToken cancellationToken = default)
            => WaitFor(device, d => Math.Abs(d.Val - value) <= tolerance, cancellationToken);

        public static Task WaitForPosition(this VirtualDevice device, uint position, CancellationToken cancellationToken = default)
            => WaitFor(device, d => d.EnginePos == position, cancellationToken);

        /// <summary>A request equal to the value the device is going to (see Coming) is reached at once; else it waits for its answer.</summary>
        public static Task SetValue(this VirtualDevice device, float value, double tolerance = 1e-3, CancellationToken cancellationToken = default)
        {
            var wait = WaitFor(device, d => Math.Abs(d.Val - value) <= tolerance, cancellationToken, Math.Abs(device.Coming - value) <= tolerance);
            device.RequestedValue = value;
            return wait;
        }

        public static Task SetValue(this VirtualDevice device, float value, CancellationToken cancellationToken)
            => device.SetValue(value, 1e-3, cancellationToken);

        public static Task SetPosition(this VirtualDevice device, uint position, CancellationToken cancellationToken = default)
        {
            var wait = WaitFor(device, d => d.EnginePos == position, cancellationToken, (uint)device.Coming == position);
            device.RequestedPos = position;
            return wait;
        }

        private static Task WaitFor(VirtualDevice device, Func<VirtualDevice, bool> reached, CancellationToken token, bool? reachedNow = null)
        {
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            VirtualDevice.OnVDChangedType handler = null;
            handler = (d, e) =>
            {
                if (e == VDEvents.VD_EVENT_ENGINEVAL_CHANGED && reached(d))
                {
                    device.OnVDChanged -= handler;
                    tcs.TrySetResult(true);
                }
            };
            device.OnVDChanged += handler;
            token.Register(() => { device.OnVDChanged -= handler; tcs.TrySetCanceled(); });
            if (reachedNow ?? reached(device))
            {
                device.OnVDChanged -= handler;
                tcs.TrySetResult(true);
            }
            return tcs.Task;
        }
    }
}

namespace Aspex.Internal.SDK.VirtualDevices
{
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using Aspex.Internal.AFA;
    using Aspex.Internal.SDK;
    using Aspex.Internal.VirtualTasks;
    using Aspex.Message;
    using Aspex.RuleEngine;
    using ThermoScientific.AFA.DataTypes;
    using ThermoScientific.AFA.Enums;
    using ThermoScientific.Chemistry;
    using ThermoScientific.EDS;

    /// <summary>
    /// The instrument's device tree, built from the settings a host gives it (model, beam, holder).
    /// Groups hold the devices the plug-in reads and requests.
    /// </summary>
    public class VirtualDeviceTree
    {
        public readonly InstrumentClock Clock = new InstrumentClock();
        public readonly _SparkyConfiguration SparkyConfiguration;
        public readonly _LocalDevices LocalDevices;
        public readonly _VirtualOperator VirtualOperator;
        public readonly _VirtualSEM VirtualSEM;
        /// <summary>How long the stage takes for a move or a homing.</summary>
        public int StageMoveMilliseconds { get; set; } = 30;
        /// <summary>How long a routine of the operator runs, a change of EDS IA mode or of vacuum takes.</summary>
        public int RoutineMilliseconds { get; } = 30;
        /// <summary>The host's streams (images, overviews and particles; spectra) and the plug-in's stream the instrument answers.</summary>
        public readonly MessageStream ImageStream = new MessageStream(), EdsStream = new MessageStream();
        public readonly PlugInMessageStream PlugInStream = new PlugInMessageStream();
        /// <summary>The working distance at which the sample's images are sharpest.</summary>
        public float BestFocusWorkingDistance { get; set; } = 10.4f;
        /// <summary>How many particles each field of the sample shows; a field without any has nothing to focus on.</summary>
        public int ParticlesPerField { get; set; } = 3;
        /// <summary>The elements (atomic numbers) of the sample under the beam, whose lines an EDS spectrum shows.</summary>
        public int[] EdsSampleElements { get; set; } = { 29 };
        /// <summary>How far the detector's true channel width is off its gain setting (0.05: 5 % wider); a drift miscalibrates it.</summary>
        public float EdsGainDrift { get; set; }
        /// <summary>How long a second of EDS acquisition takes.</summary>
        public int EdsMillisecondsPerSecond { get; set; } = 1000;
        /// <summary>Particles placed on the sample besides the generated ones: stage position and radius in micrometres.</summary>
        public List<(float X, float Y, float R)> SampleParticles { get; } = new List<(float X, float Y, float R)>();
        private const byte Ground = 40, ParticleLevel = 200;
        /// <summary>The morphology rules the feature analysis classifies the particles it reports by.</summary>
        private ZrrRuleEngine _morphology;

        public VirtualDeviceTree(SEMModelType model, bool beamOn = true, bool holderLoaded = true)
        {
            SparkyConfiguration = new _SparkyConfiguration(Clock, model);
            LocalDevices = new _LocalDevices(Clock);
            VirtualOperator = new _VirtualOperator(Clock);
            VirtualSEM = new _VirtualSEM(Clock, beamOn, holderLoaded);
            JoinStage(VirtualSEM.SmallStage);
            JoinPhenomState(VirtualSEM.Phenom);
            JoinRoutine(VirtualOperator.Degauss);
            JoinEdsMode(VirtualSEM.EDS);
            JoinVacuum(VirtualSEM.VacuumWGauge);
            JoinImaging(VirtualSEM.Imaging);
            JoinAutoFocus(VirtualOperator.AutoFocus);
            JoinParticleSearch(VirtualOperator.AutomatedFeatureAnalysis);
            JoinRoutine(VirtualOperator.AutoGun);
            JoinRoutine(VirtualOperator.AutoEDXCalib, CalibrateEds, VirtualOperator.AutoEDXCalib.EDXCalibState);
            JoinAutoVideo(VirtualOperator.AutoVideo, VirtualSEM.Imaging.Mixer.QuadBackscatter);
            JoinAutoSpot(LocalDevices.AutoSpot, VirtualSEM.Imaging.Optics.COSpot);
            JoinEds(VirtualSEM.EDS);
            JoinPhenomAfa();
            PlugInStream.Published += (subscription, msg) =>
            {
                if (msg.mType == SEMMessage.SEMMessages.AcquireOverview_009)
                    Clock.After(StageMoveMilliseconds, () => ImageStream.Deliver(new _MSAImage { byteArray = Overview() }));
                else if (msg.mType == SEMMessage.SEMMessages.SetMorphologyFile)
                    _morphology = Rules(Serialize.rawDeserialize<string>(msg.data));
            };
        }

        /// <summary>
        /// Requesting 1 runs a routine: after the routine time its result devices take what its run gives (by default its
        /// Outcome) and its TaskControl comes back to its EndPos (0, idle). Other requests (0 stop, 2 pause) are taken as they are.
        /// </summary>
        private void JoinRoutine(_Routine routine, Func<float> runs = null, params VirtualDevice[] results)
        {
            int run = 0;
            routine.TaskControl.Follow = (d, v) =>
            {
                int thisRun = ++run;
                d.After(1, () => d.SetEngine(v));
                if (v == 1)
                    d.After(RoutineMilliseconds, () =>
                    {
                        if (thisRun != run) return;
                        float outcome = runs?.Invoke() ?? routine.Outcome;
                        foreach (var result in results)
                            result.SetEngine(outcome);
                        d.SetEngine(routine.EndPos);
                    });
            };
        }

        /// <summary>
        /// The auto-video routine ends with its Outcome in Status; a successful run sets the backscatter brightness and
        /// contrast so that the video level (brightness + contrast × atomic number) of both reference elements is theirs.
        /// </summary>
        private void JoinAutoVideo(_Routine autoVideo, _VirtualSEM._Detector detector)
        {
            JoinRoutine(autoVideo, null, autoVideo.Status);
            autoVideo.Status.OnVDChanged += (d, e) =>
            {
                float z1 = autoVideo.Element1.Val, z2 = autoVideo.Element2.Val;
                if (e != VDEvents.EngineValue || autoVideo.TaskControl.EnginePos != 1 || d.EnginePos != (uint)AutoVideoStatus.Succeeded || z1 == z2)
                    return;
                float contrast = (autoVideo.Element2Level.Val - autoVideo.Element1Level.Val) / (z2 - z1);
                detector.BSContrast.SetEngine(contrast);
                detector.BSBrightness.SetEngine(autoVideo.Element1Level.Val - contrast * z1);
            };
        }

        /// <summary>
        /// The auto-spot routine (TaskControl 1) reports running (TaskStatus 1) and, after the routine time, sets the spot
        /// whose sample current, a hundredth of the spot (0 to 149), is the desired current. After the routine time again
        /// it reports success (3) if the current of the spot reached lies within the allowed variance, else failure (2),
        /// and comes back to 0.
        /// </summary>
        private void JoinAutoSpot(_AutoSpot autoSpot, VirtualDevice spot)
        {
            autoSpot.TaskControl.Follow = (d, v) => d.After(1, () =>
            {
                d.SetEngine(v);
                if (v != 1) return;
                autoSpot.TaskStatus.SetEngine(1);
                d.After(RoutineMilliseconds, () =>
                {
                    if (d.EnginePos != 1) return;
                    spot.RequestedValue = Math.Min(149, Math.Max(0, autoSpot.DesiredCurrent.Val * 100));
                    d.After(RoutineMilliseconds, () =>
                    {
                        if (d.EnginePos != 1) return;
                        autoSpot.TaskStatus.SetEngine(Math.Abs(spot.Val / 100 - autoSpot.DesiredCurrent.Val) <= autoSpot.AllowedVariance.Val ? 3 : 2);
                        d.SetEngine(0);
                    });
                });
            });
        }

        /// <summary>A new IA mode closes the IA (state 1) until it has switched, then it opens again (state 0).</summary>
        private void JoinEdsMode(_VirtualSEM._EDS eds)
        {
            eds.IAMode.Follow = (d, v) =>
            {
                d.After(1, () => { eds.IAState.SetEngine(1); d.SetEngine(v); });
                d.After(RoutineMilliseconds, () => eds.IAState.SetEngine(0));
            };
        }

        /// <summary>
        /// A new set point or VP switch puts the set point in progress (1); after the settle time the sample pressure is
        /// the set point while VP is on, high vacuum (0) while it is off, and the progress is done (0).
        /// </summary>
        private void JoinVacuum(_VirtualSEM._VacuumWGauge vacuum)
        {
            vacuum.VPOnOff.Follow = vacuum.VPSetPoint.Follow = (d, v) =>
            {
                d.After(1, () => { d.SetEngine(v); vacuum.VpSetPointProgress.SetEngine(1); });
                d.After(RoutineMilliseconds, () =>
                {
                    vacuum.SamplePressure.SetEngine(vacuum.VPOnOff.Val > 0 ? vacuum.VPSetPoint.Val : 0);
                    vacuum.VpSetPointProgress.SetEngine(0);
                });
            };
        }

        /// <summary>
        /// With the beam on, an acquisition scans ScanSpeed + 2 frames of the square image (HPixelDim wide) onto the
        /// image stream, row by row.
        /// </summary>
        private void JoinImaging(_VirtualSEM._Imaging imaging)
        {
            imaging.AcquireImage.Follow = (d, v) => d.After(d.ResponseMilliseconds, () =>
            {
                d.SetEngine(v);
                if (v != 1 || VirtualSEM.MainOnOff.EnginePos != 1)
                    return;
                int n = (int)imaging.Scanning.HPixelDim.Val, frames = (int)imaging.Scanning.ScanSpeed.Val + 2;
                var image = ScanImage(n);
                for (int frame = 0; frame < frames; frame++)
                    for (int row = 0; row < n; row++)
                        ImageStream.Deliver(new _MSAImageRow8 { mRowNum = row, mRowLen = n, byteArray = image.Skip(row * n).Take(n).ToArray() });
            });
        }

        /// <summary>
        /// The particles of the field under the beam (centre and radius in field widths): the generated ones, seeded by the stage
        /// position, and the sample particles the field covers.
        /// </summary>
        private (float X, float Y, float R)[] FieldParticles()
        {
            var random = new Random((int)(VirtualSEM.SmallStage.XPosition.Val * 1000) * 7919 + (int)(VirtualSEM.SmallStage.YPosition.Val * 1000));
            float width = FieldWidth, x = VirtualSEM.SmallStage.XPosition.Val * 1000, y = VirtualSEM.SmallStage.YPosition.Val * 1000;
            return Enumerable.Range(0, ParticlesPerField)
                .Select(i => (0.2f + 0.6f * (float)random.NextDouble(), 0.2f + 0.6f * (float)random.NextDouble(), 0.02f + 0.04f * (float)random.NextDouble()))
                .Concat(SampleParticles.Select(p => ((p.X - x) / width + 0.5f, 0.5f - (p.Y - y) / width, p.R / width)))
                .Where(p => p.Item1 + p.Item3 > 0 && p.Item1 - p.Item3 < 1 && p.Item2 + p.Item3 > 0 && p.Item2 - p.Item3 < 1).ToArray();
        }

        /// <summary>The width of the field under the beam in micrometres (display width over magnification).</summary>
        private float FieldWidth => LocalDevices.DisplayWidth.Val / LocalDevices.Magnification.Val;

        /// <summary>
        /// Reports each particle of the field, while running says so, on the image stream: its bound box cut at the field's
        /// edges in pixels of the search resolution, its area (the ellipse in that box, square micrometres) and the first
        /// morphology rule it meets. Nothing is found with the beam off or a grey level outside the search band.
        /// </summary>
        private void DeliverFieldParticles(float resolution, float lower, float upper, Func<bool> running)
        {
            if (VirtualSEM.MainOnOff.EnginePos != 1 || ParticleLevel < lower || ParticleLevel > upper)
                return;
            float width = FieldWidth;
            foreach (var p in FieldParticles())
            {
                if (!running()) return;
                float x0 = Math.Max(0, p.X - p.R), x1 = Math.Min(1, p.X + p.R), y0 = Math.Max(0, p.Y - p.R), y1 = Math.Min(1, p.Y + p.R);
                var particle = new TokenValueMap();
                particle[ApaTokens.ApaTknContoured_Particle_Bound_Box_Min_X] = x0 * resolution;
                particle[ApaTokens.ApaTknContoured_Particle_Bound_Box_Min_Y] = y0 * resolution;
                particle[ApaTokens.ApaTknContoured_Particle_Bound_Box_Width] = (x1 - x0) * resolution;
                particle[ApaTokens.ApaTknContoured_Particle_Bound_Box_Height] = (y1 - y0) * resolution;
                particle[ApaTokens.ApaParticleArea] = (float)(Math.PI / 4 * (x1 - x0) * (y1 - y0) * width * width);
                int match = _morphology?.Match(particle) ?? -1;
                if (match >= 0)
                    particle[ApaTokens.ApaClassificationRuleMatch] = match;
                ImageStream.Deliver(particle);
            }
        }

        private static ZrrRuleEngine Rules(string fileName)
        {
            try { return new ZrrRuleEngine(fileName, true); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The field's particles as bright discs on a dark ground, seen through the zoom window (Zoom wide, centred on
        /// the pixel offsets), their edges the softer the further the working distance is from the best focus.
        /// </summary>
        private byte[] ScanImage(int n)
        {
            var scanning = VirtualSEM.Imaging.Scanning;
            float zoom = Math.Min(1, scanning.Zoom.Val), edge = 0.002f + 0.02f * Math.Abs(VirtualSEM.Imaging.Optics.WorkingDistance.Val - BestFocusWorkingDistance);
            float cx = Math.Min(Math.Max(scanning.HPixelOffset.Val / n, zoom / 2), 1 - zoom / 2), cy = Math.Min(Math.Max(scanning.VPixelOffset.Val / n, zoom / 2), 1 - zoom / 2);
            var particles = FieldParticles();
            var pixels = new byte[n * n];
            for (int y = 0; y < n; y++)
                for (int x = 0; x < n; x++)
                {
                    float u = cx + ((x + 0.5f) / n - 0.5f) * zoom, v = cy + ((y + 0.5f) / n - 0.5f) * zoom, cover = 0;
                    foreach (var p in particles)
                        cover = Math.Max(cover, Math.Min(1, Math.Max(0, (p.R - (float)Math.Sqrt((u - p.X) * (u - p.X) + (v - p.Y) * (v - p.Y))) / edge + 0.5f)));
                    pixels[y * n + x] = (byte)(Ground + (ParticleLevel - Ground) * cover);
                }
            return pixels;
        }

        /// <summary>
        /// The auto-focus routine: started through its TaskControl, it focuses on the field (the working distance goes to
        /// the best focus) and comes back to 0 with Result set; with the beam off or no particle in the scanned image it
        /// has not enough signal.
        /// </summary>
        private void JoinAutoFocus(_Routine autoFocus)
        {
            autoFocus.TaskControl.Follow = (d, v) => d.After(1, () =>
            {
                d.SetEngine(v);
                if (v == 1)
                    d.After(StageMoveMilliseconds, () =>
                    {
                        if (d.EnginePos != 1) return;
                        bool signal = VirtualSEM.MainOnOff.EnginePos == 1 && ScanImage((int)VirtualSEM.Imaging.Scanning.HPixelDim.Val).Any(p => p > Ground);
                        if (signal)
                            VirtualSEM.Imaging.Optics.WorkingDistance.SetEngine(BestFocusWorkingDistance);
                        autoFocus.Result.SetEngine((float)(signal ? AutoFocusResult.Success : AutoFocusResult.NotEnoughSignal));
                        d.SetEngine(0);
                    });
            });
        }

        /// <summary>
        /// The feature-analysis routine takes a start, stop (0) or pause (2) at once; running, it reports the field's particles
        /// in the search band, then ends by putting its TaskControl back to 0.
        /// </summary>
        private void JoinParticleSearch(_AutomatedFeatureAnalysis afa)
        {
            int run = 0;
            afa.TaskControl.Follow = (d, v) =>
            {
                int thisRun = ++run;
                d.SetEngine(v);
                if (v == 1)
                    d.After(StageMoveMilliseconds, () =>
                    {
                        Func<bool> running = () => d.EnginePos == 1 && thisRun == run;
                        DeliverFieldParticles(afa.ParticleSearch.Resolution.Val, afa.ParticleSearch.LowerThreshold.Val, afa.ParticleSearch.UpperThreshold.Val, running);
                        if (running()) d.RequestedPos = 0;
                    });
            };
        }

        /// <summary>
        /// An EDS start (EDSStartStop 1) acquires for DesiredTime (ms): each second the video level at the spot
        /// (ScanSelectH/V) goes onto the image stream; at the end the spectrum goes onto the EDS stream, the times and dead
        /// percent are set, with the calibration enabled its fit (channel width measured from the spectrum, offset), and
        /// EDSStartStop comes back to 0. A stop (0) ends the acquisition at once.
        /// </summary>
        private void JoinEds(_VirtualSEM._EDS eds)
        {
            int run = 0;
            eds.EDSStartStop.Follow = (d, v) => d.After(1, () =>
            {
                int thisRun = ++run;
                d.SetEngine(v);
                if (v != 1) return;
                float seconds = eds.DesiredTime.Val / 1000;
                var scanning = VirtualSEM.Imaging.Scanning;
                for (int s = 1; s <= seconds; s++)
                    d.After(s * EdsMillisecondsPerSecond, () =>
                    {
                        if (thisRun == run) ImageStream.Deliver(new _MSAImagePixel8 { mPixel = ScanImage((int)scanning.HPixelDim.Val)[scanning.ScanSelectV.EnginePos * (int)scanning.HPixelDim.Val + scanning.ScanSelectH.EnginePos] });
                    });
                d.After((int)(seconds * EdsMillisecondsPerSecond), () =>
                {
                    if (thisRun != run) return;
                    var spectrum = Acquire(seconds, out float dead);
                    EdsStream.Deliver(new _EDSSpectrumDataMessage { Spectrum = spectrum });
                    eds.AcquisitionTime.SetEngine(seconds);
                    eds.LiveTime.SetEngine(seconds * (1 - dead));
                    eds.DeadPercent.SetEngine(dead * 100);
                    if (LocalDevices.EnableEDSCalibration.EnginePos == 1)
                    {
                        LocalDevices.EDSCalibrationFit.SetEngine(CalibrationFit(spectrum));
                        LocalDevices.EDSCalibrationSpectrumOffset.SetEngine(eds.Offset.Val);
                    }
                    d.SetEngine(0);
                });
            });
        }

        /// <summary>
        /// The spectrum the detector acquires in the given seconds on its true channel width (its gain, drifted): 2000 counts
        /// a second with the beam on, none with it off; dead is the share of the time the detector was busy.
        /// </summary>
        private uint[] Acquire(float seconds, out float dead)
        {
            float rate = VirtualSEM.MainOnOff.EnginePos == 1 ? 2000 : 0;
            dead = rate * 1e-5f / (1 + rate * 1e-5f);
            return Spectrum(rate * seconds * (1 - dead), VirtualSEM.EDS.AmptekTotalGain.Val * (1 + EdsGainDrift));
        }

        /// <summary>
        /// The calibration fit: the channel width (eV) that puts the copper Ka peak at its energy, the peak being the highest
        /// channel within a tenth of the line's channel at the gain setting and its centre the centroid of the counts above the
        /// lower of the levels two FWHM either side. 0 (no fit) when no peak stands at twice that level.
        /// </summary>
        private float CalibrationFit(uint[] spectrum)
        {
            double energy = ChemicalElements.Cu.BasicEmissionLines[0].Energy, gain = VirtualSEM.EDS.AmptekTotalGain.Val;
            int nominal = (int)(energy / gain), peak = nominal, half = (int)Math.Ceiling(2 * SpectrumFitter.Fwhm(energy, 130) / gain);
            for (int c = nominal * 9 / 10; c <= nominal * 11 / 10; c++)
                if (spectrum[c] > spectrum[peak]) peak = c;
            double level = Math.Min(spectrum[peak - half], spectrum[peak + half]), counts = 0, sum = 0;
            for (int c = peak - half; c <= peak + half; c++)
            {
                counts += Math.Max(0, spectrum[c] - level);
                sum += Math.Max(0, spectrum[c] - level) * c;
            }
            return spectrum[peak] > 2 * level ? (float)(energy * counts / sum) : 0;
        }

        /// <summary>
        /// The EDX calibration routine: it acquires 10 s of spectrum and, when its copper line gives a fit, corrects the drift
        /// of the detector's channel width so that the line stands at its energy (state 0); without a fit it fails (state 1).
        /// </summary>
        private float CalibrateEds()
        {
            float fit = CalibrationFit(Acquire(10, out _));
            if (fit > 0)
                EdsGainDrift = (1 + EdsGainDrift) * VirtualSEM.EDS.AmptekTotalGain.Val / fit - 1;
            return fit > 0 ? 0 : 1;
        }

        /// <summary>
        /// 2048 channels of the given width (eV): a fifth of the counts spread evenly, the rest in the lines of the sample's
        /// elements, each a Gaussian of the detector's resolution (130 eV at Mn Ka) weighted by its share.
        /// </summary>
        private uint[] Spectrum(double counts, float width)
        {
            var lines = EdsSampleElements.SelectMany(z => ChemicalElements.GetElement(z).BasicEmissionLines).ToArray();
            double weights = lines.Sum(l => l.Weight);
            var spectrum = new uint[2048];
            for (int c = 0; c < spectrum.Length; c++)
            {
                double level = counts * 0.2 / spectrum.Length;
                foreach (var line in lines)
                {
                    double sigma = SpectrumFitter.Fwhm(line.Energy, 130) / 2.3548;
                    level += counts * 0.8 * line.Weight / weights * width / (sigma * Math.Sqrt(2 * Math.PI)) * Math.Exp(-Math.Pow(c * width - line.Energy, 2) / (2 * sigma * sigma));
                }
                spectrum[c] = (uint)Math.Round(level);
            }
            return spectrum;
        }

        /// <summary>The instrument offers its Phenom feature-analysis engine to the plug-in's tasks.</summary>
        private void JoinPhenomAfa() => VirtualTaskLocator.Register<IPhenomAfaAnalysis>(() => new PhenomAfaEngine(this));

        /// <summary>The Phenom's engine: it analyses a field with its settings after the routine time, on the instrument's thread.</summary>
        private sealed class PhenomAfaEngine : IPhenomAfaAnalysis
        {
            private readonly VirtualDeviceTree _tree;
            private PhenomAfaSettings _settings;

            public PhenomAfaEngine(VirtualDeviceTree tree) { _tree = tree; }

            public void SetupSettings(PhenomAfaSettings settings)
            {
                _settings = settings;
                _tree._morphology = Rules(settings.MorphologyRuleFile);
            }

            public Task<bool> AnalyzeField(CancellationToken token)
            {
                var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                _tree.Clock.After(_tree.StageMoveMilliseconds, () =>
                {
                    _tree.DeliverFieldParticles(_settings.SearchResolution, _settings.SearchThreshold.X, _settings.SearchThreshold.Y, () => !token.IsCancellationRequested);
                    done.SetResult(true);
                });
                return done.Task;
            }
        }

        /// <summary>The navigation camera's picture (PNG): the holder (50 mm across), with the stage position marked.</summary>
        private byte[] Overview()
        {
            using (var bitmap = new Bitmap(256, 256))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var stream = new MemoryStream())
            {
                graphics.Clear(Color.Black);
                graphics.FillEllipse(Brushes.LightGray, 28, 28, 200, 200);
                graphics.FillRectangle(Brushes.Red, 126 + 4 * VirtualSEM.SmallStage.XPosition.Val, 126 - 4 * VirtualSEM.SmallStage.YPosition.Val, 4, 4);
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Axis requests make the stage busy; after the move time the axes take them and the stage goes idle.
        /// Homing is a move of every axis to 0.
        /// </summary>
        private void JoinStage(_VirtualSEM._SmallStage stage)
        {
            int move = 0;
            bool moving = false;
            var axes = new[] { stage.Bank, stage.Rotation, stage.Tilt, stage.XPosition, stage.YPosition, stage.ZPosition };
            Action<VirtualDevice, float> startMove = (d, v) =>
            {
                if (moving) return;
                moving = true;
                int thisMove = ++move;
                d.After(0, () => stage.StageBusy.SetEngine(1));
                d.After(StageMoveMilliseconds, () =>
                {
                    if (thisMove != move) return;
                    moving = false;
                    foreach (var axis in axes)
                        if (axis.Val != axis.RequestedValue) axis.SetEngine(axis.RequestedValue);
                    stage.StageBusy.SetEngine(0);
                });
            };
            foreach (var axis in axes)
                axis.Follow = startMove;
            stage.StageHome.Follow = (d, v) => { foreach (var axis in axes) axis.RequestedValue = 0; };
            stage.MotionAbort.Follow = (d, v) => d.After(1, () =>
            {
                move++;
                moving = false;
                stage.StageBusy.SetEngine(0);
            });
        }

        /// <summary>
        /// A state request puts the system in transition until the state, and with it the holder, is reached. The power
        /// states and the main on/off are one: On is on, Off and Standby are off (a new main on/off gives On or Standby).
        /// </summary>
        private void JoinPhenomState(_VirtualSEM._Phenom phenom)
        {
            phenom.State.Follow = (d, v) =>
            {
                d.After(1, () => phenom.InTransition.SetEngine(1));
                d.After(StageMoveMilliseconds, () =>
                {
                    d.SetEngine(v);
                    if (v <= (float)SEMState.On)
                        VirtualSEM.MainOnOff.SetEngine(v == (float)SEMState.On ? 1 : 0);
                    phenom.DoorAndHolderStatus.SetEngine(d.Val);
                    phenom.InTransition.SetEngine(0);
                });
            };
            VirtualSEM.MainOnOff.OnVDChanged += (d, e) =>
            {
                if (e == VDEvents.EngineValue && phenom.State.Val <= (float)SEMState.On && (phenom.State.Val == (float)SEMState.On) != (d.EnginePos == 1))
                    phenom.State.SetEngine((float)(d.EnginePos == 1 ? SEMState.On : SEMState.Standby));
            };
        }

        public class _SparkyConfiguration
        {
            public readonly _Calibration Calibration;
            internal _SparkyConfiguration(InstrumentClock c, SEMModelType model) { Calibration = new _Calibration(c, model); }
        }

        public class _Calibration
        {
            public readonly VirtualDevice SEMModel;
            internal _Calibration(InstrumentClock c, SEMModelType model) { SEMModel = new VirtualDevice(c, "SEMModel", (float)model); }
        }

        public class _LocalDevices
        {
            public readonly VirtualDevice DisplayWidth, EDSCalibrationFit, EDSCalibrationSpectrumOffset, EnableEDSCalibration, Magnification;
            public readonly _AutoSpot AutoSpot;
            internal _LocalDevices(InstrumentClock c)
            {
                DisplayWidth = new VirtualDevice(c, "DisplayWidth", 100000);
                EDSCalibrationFit = new VirtualDevice(c, "EDSCalibrationFit");
                EDSCalibrationSpectrumOffset = new VirtualDevice(c, "EDSCalibrationSpectrumOffset");
                EnableEDSCalibration = new VirtualDevice(c, "EnableEDSCalibration");
                Magnification = new VirtualDevice(c, "Magnification", 100);
                AutoSpot = new _AutoSpot(c);
            }
        }

        public class _AutoSpot
        {
            public readonly VirtualDevice AllowedVariance, DesiredCurrent, TaskControl, TaskStatus;
            internal _AutoSpot(InstrumentClock c)
            {
                AllowedVariance = new VirtualDevice(c, "AutoSpot.AllowedVariance");
                DesiredCurrent = new VirtualDevice(c, "AutoSpot.DesiredCurrent");
                TaskControl = new VirtualDevice(c, "AutoSpot.TaskControl");
                TaskStatus = new VirtualDevice(c, "AutoSpot.TaskStatus");
            }
        }

        public class _VirtualOperator
        {
            public readonly _Routine AutoEDXCalib, AutoFocus, AutoGun, AutoVideo, Degauss;
            public readonly _AutomatedFeatureAnalysis AutomatedFeatureAnalysis;
            internal _VirtualOperator(InstrumentClock c)
            {
                AutoEDXCalib = new _Routine(c, "AutoEDXCalib");
                AutoFocus = new _Routine(c, "AutoFocus");
                AutoGun = new _Routine(c, "AutoGun");
                AutoVideo = new _Routine(c, "AutoVideo");
                Degauss = new _Routine(c, "Degauss");
                AutomatedFeatureAnalysis = new _AutomatedFeatureAnalysis(c);
            }
        }

        /// <summary>A routine of the instrument's operator, started and watched through its TaskControl device.</summary>
        public class _Routine
        {
            public readonly VirtualDevice TaskControl, Result, SearchMode, StigMode, EDXCalibState, AFAMode, Element1, Element1Level, Element2, Element2Level, Status;
            /// <summary>What the routine leaves when it ends: the value of its result devices and the position of its TaskControl.</summary>
            public float Outcome { get; set; }
            public uint EndPos { get; set; }
            internal _Routine(InstrumentClock c, string name)
            {
                TaskControl = new VirtualDevice(c, name + ".TaskControl");
                Result = new VirtualDevice(c, name + ".Result");
                SearchMode = new VirtualDevice(c, name + ".SearchMode");
                StigMode = new VirtualDevice(c, name + ".StigMode");
                EDXCalibState = new VirtualDevice(c, name + ".EDXCalibState");
                AFAMode = new VirtualDevice(c, name + ".AFAMode");
                Element1 = new VirtualDevice(c, name + ".Element1");
                Element1Level = new VirtualDevice(c, name + ".Element1Level");
                Element2 = new VirtualDevice(c, name + ".Element2");
                Element2Level = new VirtualDevice(c, name + ".Element2Level");
                Status = new VirtualDevice(c, name + ".Status");
            }
        }

        public class _AutomatedFeatureAnalysis
        {
            /// <summary>Technique 1 is RCA, any other CFA.</summary>
            public readonly VirtualDevice TaskControl, Technique, AcceptLargeParticles, BackLevel, CurrentEField, CurrentEFieldParticleCount, CurrentRunDuration,
                CurrentTotalParticleCount, EFields, Fill, GuardBand, ImageDwell, MaxPartPerField;
            public readonly _ParticleSearch ParticleSearch, RotatingChords;
            public readonly _ComplexConfig ComplexConfig;
            public readonly _EDSAnalysis EDSAnalysis;
            internal _AutomatedFeatureAnalysis(InstrumentClock c)
            {
                TaskControl = new VirtualDevice(c, "AutomatedFeatureAnalysis.TaskControl");
                Technique = new VirtualDevice(c, "AutomatedFeatureAnalysis.Technique");
                AcceptLargeParticles = new VirtualDevice(c, "AutomatedFeatureAnalysis.AcceptLargeParticles");
                BackLevel = new VirtualDevice(c, "AutomatedFeatureAnalysis.BackLevel");
                CurrentEField = new VirtualDevice(c, "AutomatedFeatureAnalysis.CurrentEField");
                CurrentEFieldParticleCount = new VirtualDevice(c, "AutomatedFeatureAnalysis.CurrentEFieldParticleCount");
                CurrentRunDuration = new VirtualDevice(c, "AutomatedFeatureAnalysis.CurrentRunDuration");
                CurrentTotalParticleCount = new VirtualDevice(c, "AutomatedFeatureAnalysis.CurrentTotalParticleCount");
                EFields = new VirtualDevice(c, "AutomatedFeatureAnalysis.EFields");
                Fill = new VirtualDevice(c, "AutomatedFeatureAnalysis.Fill");
                GuardBand = new VirtualDevice(c, "AutomatedFeatureAnalysis.GuardBand");
                ImageDwell = new VirtualDevice(c, "AutomatedFeatureAnalysis.ImageDwell");
                MaxPartPerField = new VirtualDevice(c, "AutomatedFeatureAnalysis.MaxPartPerField");
                ParticleSearch = new _ParticleSearch(c, "ParticleSearch");
                RotatingChords = new _ParticleSearch(c, "RotatingChords");
                ComplexConfig = new _ComplexConfig(c);
                EDSAnalysis = new _EDSAnalysis(c);
            }
        }

        /// <summary>A detection pass (search or measure) with its grey-level threshold band.</summary>
        public class _ParticleSearch
        {
            public readonly VirtualDevice SplitThresholds, LowerThreshold, UpperThreshold, Dwell, Resolution;
            internal _ParticleSearch(InstrumentClock c, string name)
            {
                SplitThresholds = new VirtualDevice(c, name + ".SplitThresholds");
                LowerThreshold = new VirtualDevice(c, name + ".LowerThreshold");
                UpperThreshold = new VirtualDevice(c, name + ".UpperThreshold", 255);
                Dwell = new VirtualDevice(c, name + ".Dwell");
                Resolution = new VirtualDevice(c, name + ".Resolution", 256);
            }
        }

        public class _ComplexConfig
        {
            public readonly VirtualDevice DMaxOnOff, DMinOnOff;
            internal _ComplexConfig(InstrumentClock c)
            {
                DMaxOnOff = new VirtualDevice(c, "ComplexConfig.DMaxOnOff");
                DMinOnOff = new VirtualDevice(c, "ComplexConfig.DMinOnOff");
            }
        }

        public class _EDSAnalysis
        {
            public readonly VirtualDevice MinEDS, MinCounts, TargetCounts;
            internal _EDSAnalysis(InstrumentClock c)
            {
                MinEDS = new VirtualDevice(c, "EDSAnalysis.MinEDS");
                MinCounts = new VirtualDevice(c, "EDSAnalysis.MinCounts");
                TargetCounts = new VirtualDevice(c, "EDSAnalysis.TargetCounts");
            }
        }

        public class _VirtualSEM
        {
            public readonly VirtualDevice MainOnOff;
            public readonly _EDS EDS;
            public readonly _Imaging Imaging;
            public readonly _Phenom Phenom;
            public readonly _SmallStage SmallStage;
            public readonly _VacuumWGauge VacuumWGauge;
            internal _VirtualSEM(InstrumentClock c, bool beamOn, bool holderLoaded)
            {
                MainOnOff = new VirtualDevice(c, "MainOnOff", beamOn ? 1 : 0);
                EDS = new _EDS(c);
                Imaging = new _Imaging(c);
                Phenom = new _Phenom(c, beamOn);
                SmallStage = new _SmallStage(c, holderLoaded);
                VacuumWGauge = new _VacuumWGauge(c);
            }

            /// <summary>A detector of a known type (XIA; 0 is none) is fitted, its gain (one device under both names) set to 10 eV per channel.</summary>
            public class _EDS
            {
                public readonly VirtualDevice AcquisitionMode, AcquisitionTime, AmptekTotalGain, DeadPercent, DesiredTime, DetectorTilt, DetectorType, EDSStartStop, IAGain, IAMode, IAState, LiveTime, Offset;
                internal _EDS(InstrumentClock c)
                {
                    AcquisitionMode = new VirtualDevice(c, "EDS.AcquisitionMode");
                    AcquisitionTime = new VirtualDevice(c, "EDS.AcquisitionTime");
                    AmptekTotalGain = IAGain = new VirtualDevice(c, "EDS.Gain", 10);
                    DeadPercent = new VirtualDevice(c, "EDS.DeadPercent");
                    DesiredTime = new VirtualDevice(c, "EDS.DesiredTime");
                    DetectorTilt = new VirtualDevice(c, "EDS.DetectorTilt");
                    DetectorType = new VirtualDevice(c, "EDS.DetectorType", (float)Aspex.Internal.EDS.EDSDetectorType.Xia);
                    EDSStartStop = new VirtualDevice(c, "EDS.EDSStartStop");
                    IAMode = new VirtualDevice(c, "EDS.IAMode");
                    IAState = new VirtualDevice(c, "EDS.IAState");
                    LiveTime = new VirtualDevice(c, "EDS.LiveTime");
                    Offset = new VirtualDevice(c, "EDS.Offset");
                }
            }

            public class _Imaging
            {
                public readonly VirtualDevice AcquireImage, HPixelSize, VPixelSize;
                public readonly _Mixer Mixer;
                public readonly _Optics Optics;
                public readonly _Scanning Scanning;
                internal _Imaging(InstrumentClock c)
                {
                    AcquireImage = new VirtualDevice(c, "AcquireImage");
                    HPixelSize = new VirtualDevice(c, "HPixelSize", 1);
                    VPixelSize = new VirtualDevice(c, "VPixelSize", 1);
                    Mixer = new _Mixer(c);
                    Optics = new _Optics(c);
                    Scanning = new _Scanning(c);
                }
            }

            public class _Mixer
            {
                public readonly _Detector QuadBackscatter, Secondary;
                internal _Mixer(InstrumentClock c) { QuadBackscatter = new _Detector(c, "BS"); Secondary = new _Detector(c, "SE"); }
            }

            public class _Detector
            {
                public readonly VirtualDevice BSBrightness, BSContrast, SEBrightness, SEContrast;
                internal _Detector(InstrumentClock c, string kind)
                {
                    BSBrightness = SEBrightness = new VirtualDevice(c, kind + "Brightness", 50);
                    BSContrast = SEContrast = new VirtualDevice(c, kind + "Contrast", 50);
                }
            }

            public class _Optics
            {
                public readonly VirtualDevice COSpot, Condenser, WorkingDistance;
                public readonly _TungstenFilament TungstenFilament;
                internal _Optics(InstrumentClock c)
                {
                    COSpot = new VirtualDevice(c, "COSpot", 50);
                    Condenser = new VirtualDevice(c, "Condenser", 1);
                    WorkingDistance = new VirtualDevice(c, "WorkingDistance", 10);
                    TungstenFilament = new _TungstenFilament(c);
                }
            }

            public class _TungstenFilament
            {
                public readonly VirtualDevice BeamEnergy, Emission, FilamentDrive, FilamentTime;
                internal _TungstenFilament(InstrumentClock c)
                {
                    BeamEnergy = new VirtualDevice(c, "BeamEnergy", 20000);
                    Emission = new VirtualDevice(c, "Emission", 100);
                    FilamentDrive = new VirtualDevice(c, "FilamentDrive", 50);
                    FilamentTime = new VirtualDevice(c, "FilamentTime");
                }
            }

            public class _Scanning
            {
                public readonly VirtualDevice HPixelDim, HPixelOffset, ScanMode, ScanSelectH, ScanSelectV, ScanSpeed, VPixelDim, VPixelOffset, Zoom;
                internal _Scanning(InstrumentClock c)
                {
                    HPixelDim = new VirtualDevice(c, "HPixelDim", 512);
                    HPixelOffset = new VirtualDevice(c, "HPixelOffset", 256);
                    ScanMode = new VirtualDevice(c, "ScanMode");
                    ScanSelectH = new VirtualDevice(c, "ScanSelectH");
                    ScanSelectV = new VirtualDevice(c, "ScanSelectV");
                    ScanSpeed = new VirtualDevice(c, "ScanSpeed", 1);
                    VPixelDim = new VirtualDevice(c, "VPixelDim", 512);
                    VPixelOffset = new VirtualDevice(c, "VPixelOffset", 256);
                    Zoom = new VirtualDevice(c, "Zoom", 1);
                }
            }

            public class _Phenom
            {
                public readonly VirtualDevice State, InTransition, DoorAndHolderStatus;
                internal _Phenom(InstrumentClock c, bool on)
                {
                    State = new VirtualDevice(c, "Phenom.State", on ? (float)SEMState.On : (float)SEMState.Standby);
                    InTransition = new VirtualDevice(c, "Phenom.InTransition");
                    DoorAndHolderStatus = new VirtualDevice(c, "Phenom.DoorAndHolderStatus");
                }
            }

            public class _SmallStage
            {
                public readonly VirtualDevice Bank, Rotation, StageBusy, StageConnected, StageHome, Tilt, XPosition, YPosition, ZPosition, IsAFAMovement, MotionAbort;
                internal _SmallStage(InstrumentClock c, bool holderLoaded)
                {
                    Bank = new VirtualDevice(c, "Stage.Bank");
                    Rotation = new VirtualDevice(c, "Stage.Rotation");
                    StageBusy = new VirtualDevice(c, "Stage.StageBusy");
                    StageConnected = new VirtualDevice(c, "Stage.StageConnected", holderLoaded ? 1 : 0);
                    StageHome = new VirtualDevice(c, "Stage.StageHome");
                    Tilt = new VirtualDevice(c, "Stage.Tilt");
                    XPosition = new VirtualDevice(c, "Stage.XPosition");
                    YPosition = new VirtualDevice(c, "Stage.YPosition");
                    ZPosition = new VirtualDevice(c, "Stage.ZPosition");
                    IsAFAMovement = new VirtualDevice(c, "Stage.IsAFAMovement");
                    MotionAbort = new VirtualDevice(c, "Stage.MotionAbort");
                }
            }

            public class _VacuumWGauge
            {
                public readonly VirtualDevice SamplePressure, VPOnOff, VPSetPoint, VpSetPointProgress;
                internal _VacuumWGauge(InstrumentClock c)
                {
                    SamplePressure = new VirtualDevice(c, "Vacuum.SamplePressure");
                    VPOnOff = new VirtualDevice(c, "Vacuum.VPOnOff");
                    VPSetPoint = new VirtualDevice(c, "Vacuum.VPSetPoint");
                    VpSetPointProgress = new VirtualDevice(c, "Vacuum.VpSetPointProgress");
                }
            }
        }

    }
}
