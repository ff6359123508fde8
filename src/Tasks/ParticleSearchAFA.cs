/*
 * Runs an automated feature analysis particle search on the plugin's task device tree and exposes
 * the particles it reports as an observable. Execute writes a temporary rule file and hands it to
 * the engine, then applies fixed analysis settings plus the two thresholds. It subscribes to the
 * task control device and the plugin's new-particle event, starts the analysis and returns the
 * subject. Each new particle becomes a ParticleSearchResult pushed to subscribers. Unregister ends
 * a run, whether triggered by the task control returning to 0, by cancellation or by Dispose: it
 * detaches both handlers, deletes the temporary file and completes the observable.
 */
using System;
using System.IO;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using ThermoScientific.AFA.DataTypes;
using Aspex.Internal;
using Aspex.Internal.SDK.VirtualDevices;
using ThermoScientific.Image;

namespace RAFA.Tasks
{
    /// <summary>
    /// The constructor and setters are private, so FoundParticle is the only way to create a
    /// result, and a result cannot change afterwards.
    /// </summary>
    public sealed class ParticleSearchResult
    {
        private ParticleSearchResult()
        { }

        public float PositionX { get; private set; }
        public float PositionY { get; private set; }
        public float SizeX { get; private set; }
        public float SizeY { get; private set; }

        public static ParticleSearchResult FoundParticle(float xAbs, float yAbs, float xFer, float yFer)
        {
            
            // PluginOnOnNewParticle passes the bounding box minimum X and Y as the position and
            // the box width and height as the size.
            return new ParticleSearchResult { PositionX = xAbs, PositionY = yAbs, SizeX = xFer, SizeY = yFer };
        }
    }

    /// <summary>
    /// Use NorhtStar AutomatedFeatureAnalysis to search particles
    /// <remarks>Boxdrop is not ReactiveX compatible. Use this wrapper instead.</remarks>
    /// </summary>
    public sealed class ParticleSearchAFA : IDisposable
    {
        /// <summary>
        /// _plugin supplies the engine morphology call and the new-particle event; the device tree
        /// itself is reached through the static RAFAPlugin.TaskVDTree.
        /// </summary>
        private readonly RAFAPlugin _plugin;
        private readonly Threshold _searchThreshold;
        private readonly Threshold _measureThreshold;
        /// <summary>
        /// Shared state: Execute returns this subject, PluginOnOnNewParticle feeds it and
        /// Unregister completes it. A Subject does not replay, so a subscriber sees only particles
        /// raised after it subscribes.
        /// </summary>
        private readonly Subject<ParticleSearchResult> _found = new Subject<ParticleSearchResult>();
        /// <summary>
        /// Set by Execute and deleted by Unregister; null until Execute runs.
        /// </summary>
        private string _morphologyFile;


        /// <summary>
        /// Create AFA wrapper
        /// </summary>
        /// <param name="plugin">RAFA SEMMessaging connection.</param>
        /// <param name="searchThreshold">Particle search threshold.</param>
        /// <param name="measureThreshold">Particle measur threshold.</param>
        public ParticleSearchAFA(RAFAPlugin plugin, Threshold searchThreshold, Threshold measureThreshold)
        {
            this._plugin = plugin;
            this._searchThreshold = searchThreshold;
            this._measureThreshold = measureThreshold;
        }

        /// <summary>
        /// Apply available RAFA params to Northstar.
        /// </summary>
        /// <remarks>This methods is a copy od <c>XTAFATaskController</c>## from RAFA.OffLine.XT</remarks>
        private void ApplyRAFARunToTree(VirtualDeviceTree pToApplyTo)
        {
            // Every value written here is fixed except the four threshold bounds, which come from
            // the constructor arguments.
            pToApplyTo.VirtualSEM.Imaging.Scanning.ScanMode.RequestedValue = 0;
            pToApplyTo.VirtualSEM.Imaging.AcquireImage.RequestedPos = 1;
            pToApplyTo.VirtualSEM.Imaging.Scanning.Zoom.RequestedValue = 1;

            pToApplyTo.VirtualOperator.AutomatedFeatureAnalysis.ComplexConfig.DMaxOnOff.RequestedPos = 1;
            pToApplyTo.VirtualOperator.AutomatedFeatureAnalysis.ComplexConfig.DMinOnOff.RequestedPos = 1;

            pToApplyTo.VirtualOperator.AutomatedFeatureAnalysis.EDSAnalysis.MinEDS.RequestedValue = 0;
            pToApplyTo.VirtualOperator.AutomatedFeatureAnalysis.EDSAnalysis.MinCounts.RequestedValue = 0;
            pToApplyTo.VirtualOperator.AutomatedFeatureAnalysis.EDSAnalysis.MinCounts.RequestedValue = 0;
            pToApplyTo.VirtualOperator.AutomatedFeatureAnalysis.EDSAnalysis.TargetCounts.RequestedValue = 0;

            pToApplyTo.VirtualOperator.AutomatedFeatureAnalysis.BackLevel.RequestedValue = 256;
            pToApplyTo.VirtualOperator.AutomatedFeatureAnalysis.EFields.RequestedPos = 1;
            pToApplyTo.VirtualOperator.AutomatedFeatureAnalysis.CurrentEField.RequestedPos = 0;
            pToApplyTo.VirtualOperator.AutomatedFeatureAnalysis.Fill.RequestedPos = 500;
            pToApplyTo.VirtualOperator.AutomatedFeatureAnalysis.GuardBand.RequestedValue = 0;
            pToApplyTo.VirtualOperator.AutomatedFeatureAnalysis.ImageDwell.RequestedPos = 5;
            pToApplyTo.VirtualOperator.AutomatedFeatureAnalysis.MaxPartPerField.RequestedValue = 10000;

            pToApplyTo.VirtualOperator.AutomatedFeatureAnalysis.ParticleSearch.Dwell.RequestedPos = 5;
            // Threshold X is used as the lower bound and Y as the upper bound, both cast to float;
            // the search pair drives ParticleSearch and the measure pair drives RotatingChords.
            pToApplyTo.VirtualOperator.AutomatedFeatureAnalysis.ParticleSearch.LowerThreshold.RequestedValue = (float)_searchThreshold.X;
            pToApplyTo.VirtualOperator.AutomatedFeatureAnalysis.ParticleSearch.Resolution.RequestedValue = 256;
            pToApplyTo.VirtualOperator.AutomatedFeatureAnalysis.ParticleSearch.UpperThreshold.RequestedValue = (float)_searchThreshold.Y;

            pToApplyTo.VirtualOperator.AutomatedFeatureAnalysis.RotatingChords.Dwell.RequestedPos = 5;
            pToApplyTo.VirtualOperator.AutomatedFeatureAnalysis.RotatingChords.LowerThreshold.RequestedValue = (float)_measureThreshold.X;
            pToApplyTo.VirtualOperator.AutomatedFeatureAnalysis.RotatingChords.UpperThreshold.RequestedValue = (float)_measureThreshold.Y;

            pToApplyTo.VirtualOperator.AutomatedFeatureAnalysis.AcceptLargeParticles.RequestedPos = 0;

            pToApplyTo.VirtualOperator.AutomatedFeatureAnalysis.CurrentEFieldParticleCount.RequestedValue = 10000;
            pToApplyTo.VirtualOperator.AutomatedFeatureAnalysis.CurrentRunDuration.RequestedValue = 100;
            pToApplyTo.VirtualOperator.AutomatedFeatureAnalysis.CurrentTotalParticleCount.RequestedValue = 10000;
        }

        /// <summary>
        /// Execute AFA task in threshold determination mode.
        /// </summary>
        /// <param name="token">Task cancellation token.</param>
        /// <returns>The particles found, until the search ends.</returns>
        public IObservable<ParticleSearchResult> Execute(CancellationToken token)
        {
            // If the token is already cancelled, Register runs CancelledHandler at once, before
            // the search below is started.
            token.Register(CancelledHandler);

            _morphologyFile = CreateMorphologyFile();

            // The rule file must exist before the engine is given its path, and it is deleted only
            // by Unregister.
            this._plugin.SetMorphologyFileToEngine(_morphologyFile);
            this.ApplyRAFARunToTree(RAFAPlugin.TaskVDTree);
           
            // Both handlers are attached before the start request, so neither the first particles
            // nor the end of the run can arrive before anything is listening.
            RAFAPlugin.TaskVDTree.VirtualOperator.AutomatedFeatureAnalysis.TaskControl.OnVDChanged += TaskControlOnOnVDChanged;
            this._plugin.OnNewParticle += PluginOnOnNewParticle;

            // Start.
            RAFAPlugin.TaskVDTree.VirtualOperator.AutomatedFeatureAnalysis.TaskControl.RequestedPos = 1;

            return _found;
         }

        /// <summary>
        /// Create Morphology to simpliy analysis.
        /// </summary>
        /// <remarks>Otherwise all partiles would be skipped by NORTHSTAR for thresholds searching.</remarks>
        /// <returns>File name of morphology file.</returns>
        private string CreateMorphologyFile()
        {
            string base64 =
                "KlplcFJ1biogUnVsZSBGaWxlIHYzLjEaAwABAAAAAAAKAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAABAEFjY2VwdAAAAAAAAAAAAAAAAAAAAAAFAHRydWUABAAAAAAAAAAGAAAAAAAHAAAAAAAIAAAAAAACABMAAACAPxgAAAAAAA==";


            // GetTempFileName creates an empty, uniquely named file, which WriteAllBytes then
            // overwrites with the decoded bytes.
            string ruleFile = Path.GetTempFileName();
            File.WriteAllBytes(ruleFile, Convert.FromBase64String(base64));

            return ruleFile;
        }

        private void PluginOnOnNewParticle(TokenValueMap foundParticle)
        {
            var x = foundParticle[ApaTokens.ApaTknContoured_Particle_Bound_Box_Min_X];
            var y = foundParticle[ApaTokens.ApaTknContoured_Particle_Bound_Box_Min_Y];

            var width = foundParticle[ApaTokens.ApaTknContoured_Particle_Bound_Box_Width];
            var height = foundParticle[ApaTokens.ApaTknContoured_Particle_Bound_Box_Height];
            // OnNext runs the subscribers on the thread that raised OnNewParticle.
            _found.OnNext(ParticleSearchResult.FoundParticle(x, y, width, height));
        }

        private void TaskControlOnOnVDChanged(VirtualDevice afaTaskControl, VDEvents eventType)
        {
            // Only a requested-position change with the task control at position 0 ends the run;
            // other events and positions are ignored.
            if (eventType == VDEvents.RequestedPosChange && afaTaskControl.Position == 0)
                this.Unregister();
        }

        public async System.Threading.Tasks.Task EnsureStopped()
        {
            // Requests the task control back to 0, then awaits AcquireImage reaching position 1;
            // cleanup itself is left to the task control handler or to Dispose.
            RAFAPlugin.TaskVDTree.VirtualOperator.AutomatedFeatureAnalysis.TaskControl.RequestedPos = 0;
            await RAFAPlugin.TaskVDTree.VirtualSEM.Imaging.AcquireImage.WaitForPosition(1);
        }

        private void CancelledHandler()
        {
            // Acts only while the task control is not at 0. Unregister runs before the stop
            // request, so if that request raises a task control change, the already detached
            // handler does not run Unregister a second time.
            if (RAFAPlugin.TaskVDTree.VirtualOperator.AutomatedFeatureAnalysis.TaskControl.Position != 0)//active thresholds for AFATime out
            {
                this.Unregister();
                RAFAPlugin.TaskVDTree.VirtualOperator.AutomatedFeatureAnalysis.TaskControl.RequestedPos = 0;
            }
        }

        private void Unregister()
        {
            RAFAPlugin.TaskVDTree.VirtualOperator.AutomatedFeatureAnalysis.TaskControl.OnVDChanged -= TaskControlOnOnVDChanged;
            this._plugin.OnNewParticle -= PluginOnOnNewParticle;
            // The search has ended, so the morphology file it was handed is no longer needed.
            if (_morphologyFile != null)
                File.Delete(_morphologyFile);
            // Completing the subject ends every subscriber's sequence; Rx ignores further OnNext
            // calls on a completed subject.
            _found.OnCompleted();
        }

        /// <summary>
        /// Cancel searching.
        /// </summary>
        /// <remarks>Stops NS and unregistes handlers.</remarks>
        public void Dispose()
        {
            // Uses the same guard and order as CancelledHandler, so disposing after the run has
            // ended does nothing.
            if (RAFAPlugin.TaskVDTree.VirtualOperator.AutomatedFeatureAnalysis.TaskControl.Position != 0)//active thresholds for AFATime out
            {
                this.Unregister();
                RAFAPlugin.TaskVDTree.VirtualOperator.AutomatedFeatureAnalysis.TaskControl.RequestedPos = 0;
            }
        }
    }
}
