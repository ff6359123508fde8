using System;
using System.IO;
using System.Linq;
using Aspex.Internal.SDK;
using RAFA.Properties;
using RAFA.Tasks;
using ThermoScientific.AFA.Enums;
using ThermoScientific.Image;
using ThermoScientific.RAFA.Enums;
using Xunit;

namespace RAFA.Tests
{
    public class AnalysisSettingsTests
    {
        private static string[] Messages(Task task) => task.Issues.Select(i => i.Message).OrderBy(m => m).ToArray();

        private static AnalyzeStagePointTask ReadyTask(string morphologyFile)
        {
            var task = new AnalyzeStagePointTask { StubName = "A", Style = TaskStyle.Run };
            task.SetMorphologyFileName(morphologyFile);
            return task;
        }

        [Theory]
        [InlineData("SydaLia", typeof(AnalyzeStagePointTask), false)]
        [InlineData("Phenom", typeof(AnalyzeStagePointTask), true)]
        [InlineData("Phenom", typeof(PhenomAfaTask), false)]
        public void NewTaskReportsItsIssuesUntilItsSettingsAreSet(string modelName, Type type, bool unsupported)
        {
            var model = Enum.Parse<SEMModelType>(modelName);
            new Host(model);
            var task = (AnalyzeStagePointTaskBase)Activator.CreateInstance(type);
            var expected = new[] { Resources.Task_IssueStubNotSelected, Resources.AnalyzeStagePointTaskBase_IssueDataRunsSectionOnly, Resources.AnalyzeStagePointTaskBase_IssueMorphologyFileNotSet };
            var hardware = unsupported ? new[] { Resources.Task_HwSupportIssue } : new string[0];
            Assert.Equal(expected.Concat(hardware).OrderBy(m => m), Messages(task));

            var file = Path.GetTempFileName();
            task.StubName = "A";
            task.Style = TaskStyle.Run;
            task.SetMorphologyFileName(file);
            Assert.Equal(hardware, Messages(task));

            File.AppendAllText(file, "Accept: true");
            Assert.Equal(Resources.AnalyzeStagePointTaskBase_IssueMorphologyFileDifferent, task[nameof(task.MorphologyFileName)]);
            File.Delete(file);
            Assert.Equal(Resources.AnalyzeStagePointTaskBase_IssueMorphologyRuleNotFound, task[nameof(task.MorphologyFileName)]);
        }

        [Theory]
        [InlineData("SearchThreshold=200,100", "AnalyzeStagePointTaskBase_IssueSearchThresholdInvalid")]
        [InlineData("MeasureThreshold=0,256", "AnalyzeStagePointTaskBase_IssueMeasureThresholdInvalid")]
        [InlineData("GuardBand=50", "AnalyzeStagePointTaskBase_IssueGuardBandLimit")]
        [InlineData("MaxDuration=0", "AnalyzeStagePointTaskBase_IssueMaxDurationLow")]
        [InlineData("MaxDuration=40000", "AnalyzeStagePointTaskBase_IssueMaxDurationHigh")]
        [InlineData("MaxParticles=0", "AnalyzeStagePointTaskBase_IssueMaxParticlesLow")]
        [InlineData("CollectEDS=True\nVectorFileName=null\nClassRuleFileName=", "AnalyzeStagePointTaskBase_IssueClassificationFileNotSet|AnalyzeStagePointTaskBase_IssueVectorFileNotSet")]
        [InlineData("CollectEDS=True\nVectorFileName=/none.vec\nClassRuleFileName=/none.zrr", "AnalyzeStagePointTaskBase_IssueClassificationFileNotFound|AnalyzeStagePointTaskBase_IssueVectorFileNotFound")]
        public void TemplateSettingOutsideItsRuleRaisesItsIssue(string template, string issues)
        {
            new Host(SEMModelType.SydaLia);
            var task = ReadyTask(Path.GetTempFileName());
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "Comment=from a template\nNoSuchSetting=1\n" + template);
            task.LoadFromTemplate(file);
            Assert.Equal("from a template", task.Comment);
            Assert.Equal(issues.Split('|').Select(Resources.ResourceManager.GetString).OrderBy(m => m), Messages(task));
        }

        [Theory]
        [InlineData(typeof(AnalyzeStagePointTask))]
        [InlineData(typeof(PhenomAfaTask))]
        public void ClonedTaskKeepsEveryPersistedSetting(Type type)
        {
            var task = (Task)Activator.CreateInstance(type);
            foreach (var property in type.GetProperties().Where(p => p.IsDefined(typeof(PropertyData), true)))
            {
                var value = property.GetValue(task);
                property.SetValue(task, value switch
                {
                    bool b => !b,
                    string _ => "changed",
                    Threshold t => new Threshold(t.X + 1, t.Y - 1),
                    Enum e => Enum.ToObject(property.PropertyType, Convert.ToInt32(e) + 1),
                    _ => Convert.ChangeType(Convert.ToDouble(value) + 3, property.PropertyType),
                });
            }
            var original = ObjectSummary.Summarize(task, new[] { typeof(PropertyData) }).Properties;
            var clone = ObjectSummary.Summarize(TaskClonner.DeepCloneTask(task), new[] { typeof(PropertyData) }).Properties;
            Assert.Equal(original.Select(p => string.Join("=", p)), clone.Select(p => string.Join("=", p)));
        }
    }
}
