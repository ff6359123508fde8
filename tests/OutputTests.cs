/*
 * Checks the files that finished and resumed analysis runs leave in the host folder: progress.txt
 * lines, the JAFAR.txt audit and particles.txt. Runs go through Analysis.Run with tasks built by
 * Analysis.Task. Results are read back from the host folder, from Analysis.RunStatus and from
 * Analysis.Messages.
 */
using System.IO;
using System.Linq;
using RAFA.Properties;
using ThermoScientific.AFA.Enums;
using Xunit;

namespace RAFA.Tests
{
    public class OutputTests
    {
        [Fact]
        public void FinishedRunWritesItsProgressWithOneHeadingAndEveryAnalysis()
        {
            var host = new Host(SEMModelType.SydaLia);
            Assert.True(Analysis.Run(host, Analysis.Task("AnalyzeStagePointTask") + Analysis.Task("AnalyzeStagePointTask", "<MaxFields>1</MaxFields>")));
            var progress = File.ReadAllLines(Path.Combine(host.Folder, "progress.txt"));
            // Splitting on " at " keeps only the text before it, so whatever follows on each
            // Starting line is ignored. The second task, limited by MaxFields 1, is A_2.
            Assert.Equal(new[] { "Starting A_1", "Starting A_1 with field 1", "Starting A_2 with field 1" }, progress.Where(l => l.StartsWith("Starting")).Select(l => l.Split(" at ")[0]));
            Assert.Single(progress, l => l.StartsWith("Results in"));
            Assert.Equal(new[] { "A_1 completed", "A_2 completed" }, progress.Where(l => l.Contains(" completed successfully")).Select(l => l.Split(" successfully")[0]));
        }

        [Fact]
        public void RunStoppedAtItsSecondTaskResumesThereFromTheResumeFile()
        {
            var host = new Host(SEMModelType.SydaLia, holderLoaded: false);
            // The first run must fail. Setting StageConnected to 1 afterwards lets the resumed run
            // succeed.
            Assert.False(Analysis.Run(host, Analysis.Task("AnalyzeStagePointTask", "<StopOnFailure>True</StopOnFailure>"), startupTasks: "<PowerTask><SystemOn>True</SystemOn></PowerTask>"));
            host.Instrument.VirtualSEM.SmallStage.StageConnected.SetEngine(1);
            Assert.True(Analysis.Run(host, Analysis.Task("AnalyzeStagePointTask", "<StopOnFailure>True</StopOnFailure>"), startupTasks: "<PowerTask><SystemOn>True</SystemOn></PowerTask>", resume: true));
            var audit = File.ReadAllText(Path.Combine(host.Folder, "JAFAR.txt"));
            // Counts occurrences by splitting, where n occurrences give n+1 pieces. PowerTask
            // starts once and the analysis starts twice, so the resume restarted at the second
            // task without rerunning the first.
            Assert.Equal((1, 2), (audit.Split("PowerTask 1, Starting").Length - 1, audit.Split("AnalyzeStagePointTask 1, Starting").Length - 1));
            Assert.Equal((int)RunStatus.RunComplete, Analysis.RunStatus(host).Status);

            var fresh = new Host(SEMModelType.SydaLia);
            // A new host has no earlier run in its folder, so a resume fails with the can't-find
            // message.
            Assert.False(Analysis.Run(fresh, Analysis.Task("AnalyzeStagePointTask"), resume: true));
            Assert.Contains(Resources.RafaPlugin_CantFindSRAFAFile, Analysis.Messages(fresh));
        }

        [Fact]
        public void ParticleCutByAFieldEdgeIsStitchedAndClassified()
        {
            var host = new Host(SEMModelType.SydaLia);
            host.Instrument.ParticlesPerField = 0;
            host.Instrument.SampleParticles.Add((1020, 1010, 3));
            Assert.True(Analysis.Run(host, Analysis.Task("AnalyzeStagePointTask")));
            // Skip(1) drops the header line, and each row is split on tabs; the single row's first
            // three columns must read 1, Large, 1.
            var particles = File.ReadAllLines(Path.Combine(Analysis.RunFolder(host), "A_1", "particles.txt")).Skip(1).Select(l => l.Split('\t')).ToArray();
            Assert.Equal("1 Large 1", string.Join(" ", particles.Single().Take(3)));
            Assert.Equal(2, Analysis.RunStatus(host).Particles);
        }
    }
}
