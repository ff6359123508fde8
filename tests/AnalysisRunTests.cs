/*
 * Runs recipes end to end through a Host and checks where the stage moved, which particles came
 * back, and what RunStatus.xml, particles.txt, progress.txt and the log hold afterwards. Analysis
 * writes the rule file, a stage file and a recipe into the host folder, then starts or resumes the
 * recipe and waits for it. The tests use the plugin's particle event or the virtual instrument to
 * switch off the beam, pause, stop or hold files during a run. They then read the results back
 * through Analysis. The rule file sits at one fixed temp path that every run rewrites.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Aspex.Internal;
using Aspex.Internal.SDK.Interfaces;
using Aspex.Internal.SDK.VirtualDevices;
using Aspex.Message;
using RAFA.Properties;
using ThermoScientific.AFA.Enums;
using Xunit;

namespace RAFA.Tests
{
    /// <summary>Recipes of analyses on stub A, a row of fields 20 µm wide, with a rule file of small and large particles.</summary>
    internal static class Analysis
    {
        private static readonly string Rules = Path.Combine(Path.GetTempPath(), "rafa-test-rules.rul");

        /// <summary>
        /// Extra settings go after the default elements inside the task element, so a test can add
        /// limits or repeat an element such as UseMagnification.
        /// </summary>
        public static string Task(string type, string settings = "") =>
            $"<{type}><StubName>A</StubName><MorphologyFileName>{Rules}</MorphologyFileName><UseMagnification>False</UseMagnification><AfaFieldSize>20</AfaFieldSize>{settings}</{type}>";

        /// <summary>
        /// The fields count sets only the stub's width: X spans 1000 to 1000 + 20 × fields and Y
        /// spans 1000 to 1020. The default of 3 therefore gives a 60 by 20 stub, whose 20-wide
        /// field centres fall at 1010, 1030 and 1050.
        /// </summary>
        public static bool Run(Host host, string runTasks, int fields = 3, string startupTasks = "", bool resume = false)
        {
            Directory.CreateDirectory(host.Folder);
            File.WriteAllText(Rules, "Small: Area < 2\nLarge: Area >= 2\n");
            var stage = Path.Combine(host.Folder, "stub.stg");
            File.WriteAllText(stage, $"<StageFile><Stub Name=\"A\" Type=\"Rectangle\"><DefPoint X=\"1000\" Y=\"1000\" /><DefPoint X=\"{1000 + 20 * fields}\" Y=\"1020\" /></Stub></StageFile>");
            var recipe = Path.Combine(host.Folder, "recipe.rafa");
            File.WriteAllText(recipe, $"<RafaRecipe><StageFileName>{stage}</StageFileName><AnalysisName>Test</AnalysisName><StartupTasks>{startupTasks}</StartupTasks><RunTasks>{runTasks}</RunTasks></RafaRecipe>");
            var run = resume ? host.Plugin.ResumeRecipe(recipe) : host.Plugin.RunRecipe(recipe);
            Assert.True(run.Wait(TimeSpan.FromSeconds(60)), "the run did not end");
            return run.Result;
        }

        /// <summary>
        /// Test is the AnalysisName written into every recipe by Run, so each run's data lands in
        /// this folder.
        /// </summary>
        public static string RunFolder(Host host) => Path.Combine(host.Folder, "AFAData", "Test");

        /// <summary>Status, current field and particle count of the first analysis in RunStatus.xml.</summary>
        public static (int Status, int Field, int Particles) RunStatus(Host host)
        {
            // Only the first DoAnalysis element is read, and a missing file or element throws; the
            // pause test catches that while it polls.
            var analysis = XDocument.Load(RunFolder(host) + "\\RunStatus.xml").Descendants("DoAnalysis").First();
            int Value(string name) => int.Parse(analysis.Element(name).Value);
            return (Value("Status"), Value("CurrentField"), Value("ParticleCount"));
        }

        public static IEnumerable<string> Messages(Host host) => host.Published.Where(m => m.mType == SEMMessage.SEMMessages.LogMessage).Select(m => Serialize.rawDeserialize<string>(m.data));
    }

    public class AnalysisRunTests
    {
        [Theory]
        [InlineData("AnalyzeStagePointTask", "SydaLia", "", "1010 1030 1050")]
        [InlineData("PhenomAfaTask", "Phenom", "", "1010 1030 1050")]
        [InlineData("AnalyzeStagePointTask", "SydaLia", "<UseMagnification>True</UseMagnification><Magnification>2500</Magnification>", "1020 1060")]
        [InlineData("AnalyzeStagePointTask", "SydaLia", "<UseMagnification>True</UseMagnification><Magnification>2500</Magnification><AdjustableOverscan>True</AdjustableOverscan>", "1010 1030 1050")]
        public void AnalysisVisitsItsFieldsInOrderAndReportsTheirParticles(string type, string model, string settings, string fields)
        {
            var host = new Host(Enum.Parse<SEMModelType>(model));
            var visited = new List<float>();
            // Each engine-side X change is scaled by 1000, so that once rounded it compares with
            // the expected field centres such as 1010.
            host.Instrument.VirtualSEM.SmallStage.XPosition.OnVDChanged += (d, e) => { if (e == VDEvents.EngineValue) visited.Add(d.Val * 1000); };
            int delivered = 0, statusAtFirst = -1;
            host.Plugin.OnNewParticle += p =>
            {
                // The post-increment counts every particle but lets only the first one past this
                // return.
                if (delivered++ != 0)
                    return;
                statusAtFirst = Analysis.RunStatus(host).Status;
                // A reader holds the run status file a moment: the field's update waits for it.
                var held = new FileStream(Analysis.RunFolder(host) + "\\RunStatus.xml", FileMode.Open, FileAccess.Read, FileShare.None);
                System.Threading.Tasks.Task.Delay(500).ContinueWith(_ => held.Dispose());
            };
            Assert.True(Analysis.Run(host, Analysis.Task(type, settings)));
            Assert.Equal(fields, string.Join(" ", visited.Select(x => Math.Round(x))));
            // Each visited field yields three particles, so three fields must deliver nine.
            Assert.Equal(3 * visited.Count, delivered);
            // After the run, CurrentField must equal the number of fields visited and
            // ParticleCount the particles delivered, even though the status file was held during
            // the first field.
            Assert.Equal(((int)RunStatus.Active, (int)RunStatus.RunComplete, visited.Count, delivered), (statusAtFirst, Analysis.RunStatus(host).Status, Analysis.RunStatus(host).Field, Analysis.RunStatus(host).Particles));
            // particles.txt has one line more than there are particles, so nine particles give ten
            // lines.
            Assert.Equal(delivered + 1, File.ReadAllLines(Path.Combine(Analysis.RunFolder(host), "A_1", "particles.txt")).Length);
        }

        /// <summary>
        /// Each limit ends the run early: two fields of three particles give 6, four particles stop
        /// inside the second field, and two per field across all three fields give 6. The expected
        /// log text is looked up by resource name.
        /// </summary>
        [Theory]
        [InlineData("<MaxFields>2</MaxFields>", 2, 6, "Task_MaxFieldsReached")]
        [InlineData("<MaxParticles>4</MaxParticles>", 2, 4, "Task_MaxParticlesPerRunReached")]
        [InlineData("<MaxParticlesPerEField>2</MaxParticlesPerEField>", 3, 6, "AnalyzeStagePointTask_NoMoreFieldsEnding")]
        public void LimitsEndTheAnalysis(string limit, int fields, int particles, string message)
        {
            var host = new Host(SEMModelType.SydaLia);
            Assert.True(Analysis.Run(host, Analysis.Task("AnalyzeStagePointTask", limit)));
            Assert.Equal(((int)RunStatus.RunComplete, fields, particles), Analysis.RunStatus(host));
            Assert.Contains(Resources.ResourceManager.GetString(message), Analysis.Messages(host));
        }

        [Fact]
        public void BeamSwitchedOffFailsTheAnalysis()
        {
            var host = new Host(SEMModelType.SydaLia);
            // Every particle switches the beam off; the run's return value is ignored, and only an
            // abort with no fields or particles counted is checked.
            host.Plugin.OnNewParticle += p => host.Instrument.VirtualSEM.MainOnOff.SetEngine(0);
            Analysis.Run(host, Analysis.Task("AnalyzeStagePointTask"));
            Assert.Equal(((int)RunStatus.RunAbort, 0, 0), Analysis.RunStatus(host));
            Assert.Contains(Resources.AnalyzeStagePointTask_TheBeamNoLongerHasPower, Analysis.Messages(host));
        }

        [Fact]
        public void AnalysisResumedFromTheResumeFileKeepsTheParticlesAndAreaOfTheFieldsItVisited()
        {
            var host = new Host(SEMModelType.SydaLia);
            int delivered = 0;
            // Stopping at the fourth particle cuts the run inside the second field, since each
            // field gives three.
            host.Plugin.OnNewParticle += p => { if (++delivered == 4) host.Plugin.Stop(); };
            Assert.False(Analysis.Run(host, Analysis.Task("AnalyzeStagePointTask", "<StopOnFailure>True</StopOnFailure>")));
            Assert.True(Analysis.Run(host, Analysis.Task("AnalyzeStagePointTask", "<StopOnFailure>True</StopOnFailure>"), resume: true));
            // The resumed run must end with the full 3 fields and 9 particles, neither losing nor
            // repeating those of the first run.
            Assert.Equal(((int)RunStatus.RunComplete, 3, 9), Analysis.RunStatus(host));
            Assert.Equal(10, File.ReadAllLines(Path.Combine(Analysis.RunFolder(host), "A_1", "particles.txt")).Length);
            // Three fields of 20 × 20 µm cover 1200 µm², written as 0.0012 mm².
            Assert.Contains("Area = 0.0012 mm²", File.ReadAllText(Path.Combine(host.Folder, "progress.txt")));
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void AnalysisFailingBeforeItsFirstFieldIsAbortedInTheRunStatus(bool beamOn, bool holderLoaded)
        {
            // Each case passes one of the two host flags as false: the beam in the first case, the
            // loaded holder in the second.
            var host = new Host(SEMModelType.SydaLia, beamOn, holderLoaded);
            Analysis.Run(host, Analysis.Task("AnalyzeStagePointTask"));
            Assert.Equal((int)RunStatus.RunAbort, Analysis.RunStatus(host).Status);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AnalysisPausedByTheInstrumentAnalysesTheCutFieldWhenResumedOrFailsWhenStopped(bool stop)
        {
            var host = new Host(SEMModelType.SydaLia);
            var control = host.Instrument.VirtualOperator.AutomatedFeatureAnalysis.TaskControl;
            bool paused = false;
            // The instrument's requested position is set only at the first particle; later
            // particles just set the flag again.
            host.Plugin.OnNewParticle += p => { if (!paused) control.RequestedPos = 2; paused = true; };
            new Thread(() =>
            {
                // Polls every 20 ms, for up to 30 s, until RunStatus.xml shows Pause, treating a
                // missing, held or unreadable file as not yet. It then stops or resumes the plugin
                // from this thread while Run waits on the test thread.
                SpinWait.SpinUntil(() => { Thread.Sleep(20); try { return Analysis.RunStatus(host).Status == (int)RunStatus.Pause; } catch (Exception) { return false; } }, 30000);
                if (stop) host.Plugin.Stop(); else host.Plugin.Resume();
            }).Start();
            Assert.Equal(!stop, Analysis.Run(host, Analysis.Task("AnalyzeStagePointTask", "<StopOnFailure>True</StopOnFailure>")));
            Assert.Equal(stop ? ((int)RunStatus.RunAbort, 0, 0) : ((int)RunStatus.RunComplete, 3, 9), Analysis.RunStatus(host));
            // A stopped run keeps no particles of the cut field, leaving only the file's one extra
            // line; a resumed run holds all nine plus that line.
            Assert.Equal(stop ? 1 : 10, File.ReadAllLines(Path.Combine(Analysis.RunFolder(host), "A_1", "particles.txt")).Length);
            Assert.Contains("A_1 paused at", File.ReadAllText(Path.Combine(host.Folder, "progress.txt")));
            // Feeds the last announcement the host recorded into a fresh client policy, which must
            // map stub A to Error after a stop and to Complete after a resume.
            var client = new TasksStateClientPolicy();
            client.TaskStatusUpdate(host.Announcements.Last());
            Assert.Equal(stop ? AQCStubState.Error : AQCStubState.Complete, client.StubStates[AQCStub.A]);
        }
    }
}
