/*
 * Checks RafaRecipe behaviour. Saving and loading through RAFAFile keeps tasks, settings and
 * reports, and a saved copy of an example recipe must produce the same RunStatus.xml. Expansion
 * must order the execution tasks, the file list must name the recipe, stage file and task files,
 * and a missing stage file must block running. A saved recipe must also run to its last task. The
 * Recipe helper builds a base with one startup, one every-time and one shutdown task, which the
 * tests extend.
 */
using System.IO;
using System.Linq;
using RAFA.Tasks;
using ThermoScientific.RAFA.Enums;
using ThermoScientific.Utils;
using Xunit;

namespace RAFA.Tests
{
    public class RecipeTests
    {
        private static RafaRecipe Recipe(string stageFile)
        {
            var recipe = new RafaRecipe { StageFileName = stageFile, AnalysisName = "Sample" };
            recipe.StartupTasks.Add(new PowerTask { SystemOn = true });
            recipe.EveryTimeTasks.Add(new PauseTask { SecondsToPause = 2 });
            // FileName is the task file that GetRecipeFiles later lists with type Other.
            recipe.ShutdownTasks.Add(new MockTask { HasWarning = true, FileName = "rules.rul" });
            return recipe;
        }

        [Fact]
        public void SavedAndLoadedRecipeKeepsItsTasksSettingsAndReports()
        {
            var file = Path.GetTempFileName();
            var recipe = Recipe("stage.stg");
            var report = new ReportDescription { UploadedAFAFileName = "run.afa", TemplateToApply = "t.xml" };
            report.PassesToMerge.Add(new Pass("A", 2));
            recipe.ReportsToCreate.Add(report);
            recipe.ReportsToCreate.Add(new ReportDescription { TemplateToApply = "nopasses.xml" });
            recipe.RunTasks.Add(new PhenomAfaTask { StubName = "A", MaxFields = 7 });

            RAFAFile.SaveToFile(recipe, file);
            // Loading goes through RafaXmlFile.Open, and FullFileName comes back as the path that
            // was opened.
            var loaded = RAFAFile.LoadFromFile(RafaXmlFile.Open(file));

            Assert.Equal(("stage.stg", "Sample", file), (loaded.StageFileName, loaded.AnalysisName, loaded.FullFileName));
            Assert.True(Assert.IsType<PowerTask>(loaded.StartupTasks.Single()).SystemOn);
            Assert.Equal(2, Assert.IsType<PauseTask>(loaded.EveryTimeTasks.Single()).SecondsToPause);
            var mock = Assert.IsType<MockTask>(loaded.ShutdownTasks.Single());
            Assert.Equal((true, "rules.rul"), (mock.HasWarning, mock.FileName));
            var saved = loaded.ReportsToCreate.Single(); // a report without passes is not written
            Assert.Equal(("run.afa", "A", 2), (saved.UploadedAFAFileName, saved.PassesToMerge.Single().Key, saved.PassesToMerge.Single().Value));
            var analysis = Assert.IsType<PhenomAfaTask>(loaded.RunTasks.Single());
            // Style Run marks a task that was loaded from RunTasks.
            Assert.Equal(("A", 7, TaskStyle.Run), (analysis.StubName, analysis.MaxFields, analysis.Style));
        }

        [Fact]
        public void SavedRecipeRunsAsTheFileItWasLoadedFrom()
        {
            // RunExample also makes the checkout root the current directory, which the relative
            // example path below needs.
            var original = Host.RunExample("analysis.rafa", "SydaLia");
            var saved = Path.Combine(original.Folder, "saved.rafa");
            RAFAFile.SaveToFile(RAFAFile.LoadFromFile(RafaXmlFile.Open(Path.Combine("example", "analysis.rafa"))), saved);
            var again = new Host(ThermoScientific.AFA.Enums.SEMModelType.SydaLia);
            // Reading Result blocks until the run ends, with no timeout.
            Assert.True(again.Plugin.RunRecipe(saved).Result);
            // RunStatus.xml under AFAData is compared as a whole, so the saved copy must drive an
            // identical run.
            string RunStatus(Host host) => File.ReadAllText(Path.Combine(host.Folder, "AFAData", "Analysis\\RunStatus.xml"));
            Assert.Equal(RunStatus(original), RunStatus(again));
        }

        [Fact]
        public void ExpansionPutsEveryTimeClonesBeforeEachRunTaskWithItsStub()
        {
            var recipe = Recipe("stage.stg");
            recipe.EveryTimeTasks.Add(new DriveToStagePointTask { UseNextStub = true, StubName = "X", StubIndex = 3 });
            recipe.RunTasks.Add(new PhenomAfaTask { StubName = "A" });
            recipe.RunTasks.Add(new PhenomAfaTask { StubName = "B" });

            // Each run task is preceded by a clone of every EveryTime task. The
            // DriveToStagePointTask clone takes the run task's stub with index 0, not its own X
            // and 3. IDs count per type, so PauseTask appears as 1 and 2, and tasks with an empty
            // stub end in a space in the expected strings.
            var tasks = recipe.ExpandToExecutionTasks().Cast<ThermoScientific.RAFA.ITask>();

            Assert.Equal(new[] { "PowerTask 1 ", "PauseTask 1 ", "DriveToStagePointTask 1 A0", "PhenomAfaTask 1 A", "PauseTask 2 ",
                "DriveToStagePointTask 2 B0", "PhenomAfaTask 2 B", "MockTask 1 " },
                tasks.Select(t => $"{t.GetType().Name} {t.ID} {t.StubName}{(t is DriveToStagePointTask d ? d.StubIndex.ToString() : "")}"));
            // The clone keeps Style EveryTime although it sits among the run tasks.
            Assert.Equal(TaskStyle.EveryTime, tasks.ElementAt(2).Style);
        }

        [Fact]
        public void RecipeFilesListTheRecipeItsStageFileAndTaskFiles()
        {
            var recipe = Recipe(null);
            recipe.FullFileName = Path.Combine(Path.GetTempPath(), "files.rafa");
            // With no stage file, only the recipe itself (run number 0) and the shutdown task's
            // rules.rul (run number 1) are listed.
            Assert.Equal(new[] { (recipe.FullFileName, DataFileType.Recipe, (short)0), ("rules.rul", DataFileType.Other, (short)1) },
                recipe.GetRecipeFiles().Select(f => (f.FileName, f.Type, f.RunNumber)));
            recipe.StageFileName = "stage.stg";
            // Once StageFileName is set, the stage file is listed between the recipe and the task
            // file; the static overload returns the list in the same order.
            Assert.Equal(new[] { DataFileType.Recipe, DataFileType.StageFile, DataFileType.Other },
                RafaRecipe.GetRecipeFiles(recipe).Select(f => f.Type));
        }

        [Fact]
        public void MissingStageFileMakesTheRecipeUnrunnable()
        {
            var recipe = Recipe(Path.Combine(Path.GetTempPath(), "missing.stg"));
            new Host();
            Assert.False(recipe.CanBeRun);
            Assert.Contains(recipe.GetIssues(), i => i.Message == Properties.Resources.InvalidStageFile);
            // An invalid stage file also counts as a warning.
            Assert.True(recipe.HasWarnings);
        }

        [Fact]
        public void RecipeFileRunsToItsLastTask()
        {
            var host = new Host(beamOn: false);
            var file = Path.GetTempFileName();
            var stage = Path.GetTempFileName();
            // An empty StageFile element is enough here, because no task in this recipe uses a
            // stub.
            File.WriteAllText(stage, "<StageFile/>");
            var recipe = Recipe(stage);
            recipe.ShutdownTasks.Clear();
            recipe.ShutdownTasks.Add(new PauseTask { SecondsToPause = 1 });
            RAFAFile.SaveToFile(recipe, file);

            Assert.True(host.Plugin.RunRecipe(file).Wait(30000));
            // PowerTask with SystemOn leaves MainOnOff's engine position at 1.
            Assert.Equal(1u, host.Instrument.VirtualSEM.MainOnOff.EnginePos);
            // With no run tasks no EveryTime clone is made, so the announcement lists only two
            // tasks: PowerTask, then the shutdown PauseTask that replaced MockTask.
            Assert.Contains(host.Announcements, a => a.Summaries.Count == 2 && a.Summaries[1].TaskName == "PauseTask" && a.Summaries[1].State == TaskStatus.Succeeded);
        }
    }
}
