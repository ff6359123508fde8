/*
 * Checks a task's issue list as its settings change, the issues logged when a recipe carries an
 * out-of-range setting, and that cloning a task keeps every persisted property. Issues are
 * compared as sorted message text, so the order in which a task reports them does not matter.
 */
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

        [Theory]
        [InlineData("SydaLia", typeof(AnalyzeStagePointTask), false)]
        [InlineData("Phenom", typeof(AnalyzeStagePointTask), true)]
        public void NewTaskReportsItsIssuesUntilItsSettingsAreSet(string modelName, Type type, bool unsupported)
        {
            var model = Enum.Parse<SEMModelType>(modelName);
            // The Host is built only for what its constructor sets up for the model; the object is
            // not kept.
            new Host(model);
            var task = (AnalyzeStagePointTaskBase)Activator.CreateInstance(type);
            var expected = new[] { Resources.Task_IssueStubNotSelected, Resources.AnalyzeStagePointTaskBase_IssueDataRunsSectionOnly, Resources.AnalyzeStagePointTaskBase_IssueMorphologyFileNotSet };
            // Only the Phenom case adds the hardware support issue, and it remains after every
            // other issue is cleared.
            var hardware = unsupported ? new[] { Resources.Task_HwSupportIssue } : new string[0];
            Assert.Equal(expected.Concat(hardware).OrderBy(m => m), Messages(task));

            var file = Path.GetTempFileName();
            task.StubName = "A";
            task.Style = TaskStyle.Run;
            // The temp file is still empty when it is set, so later edits to it show up against
            // the file as set.
            task.SetMorphologyFileName(file);
            Assert.Equal(hardware, Messages(task));

            File.AppendAllText(file, "Accept: true");
            // The indexer returns the issue for one property by name: appending to the file after
            // it was set reports it as different, and deleting it reports the rule as not found.
            Assert.Equal(Resources.AnalyzeStagePointTaskBase_IssueMorphologyFileDifferent, task[nameof(task.MorphologyFileName)]);
            File.Delete(file);
            Assert.Equal(Resources.AnalyzeStagePointTaskBase_IssueMorphologyRuleNotFound, task[nameof(task.MorphologyFileName)]);
        }

        [Theory]
        [InlineData("<SearchThreshold>200,100</SearchThreshold>", "AnalyzeStagePointTaskBase_IssueSearchThresholdInvalid")]
        [InlineData("<MeasureThreshold>0,256</MeasureThreshold>", "AnalyzeStagePointTaskBase_IssueMeasureThresholdInvalid")]
        [InlineData("<GuardBand>50</GuardBand>", "AnalyzeStagePointTaskBase_IssueGuardBandLimit")]
        [InlineData("<MaxDuration>0</MaxDuration>", "AnalyzeStagePointTaskBase_IssueMaxDurationLow")]
        [InlineData("<MaxDuration>40000</MaxDuration>", "AnalyzeStagePointTaskBase_IssueMaxDurationHigh")]
        [InlineData("<MaxParticles>0</MaxParticles>", "AnalyzeStagePointTaskBase_IssueMaxParticlesLow")]
        [InlineData("<CollectEDS>True</CollectEDS><VectorFileName>null</VectorFileName><ClassRuleFileName />", "AnalyzeStagePointTaskBase_IssueClassificationFileNotSet|AnalyzeStagePointTaskBase_IssueVectorFileNotSet")]
        [InlineData("<CollectEDS>True</CollectEDS><VectorFileName>/none.vec</VectorFileName><ClassRuleFileName>/none.zrr</ClassRuleFileName>", "AnalyzeStagePointTaskBase_IssueClassificationFileNotFound|AnalyzeStagePointTaskBase_IssueVectorFileNotFound")]
        public void RecipeWithASettingOutsideItsRuleIsRefusedWithItsIssue(string settings, string issues)
        {
            var host = new Host(SEMModelType.SydaLia);
            Assert.False(Analysis.Run(host, Analysis.Task("AnalyzeStagePointTask", settings)));
            // An entry may list several resource names joined by '|'. Each one must end some log
            // message, so text may come before the issue.
            foreach (var issue in issues.Split('|'))
                Assert.Contains(Analysis.Messages(host), m => m.EndsWith(Resources.ResourceManager.GetString(issue)));
        }

        [Theory]
        [InlineData(typeof(AnalyzeStagePointTask))]
        [InlineData(typeof(AnalyzeStagePointTask), true)]
        public void ClonedTaskKeepsEveryPersistedSetting(Type type, bool unsetThresholds = false)
        {
            var task = (Task)Activator.CreateInstance(type);
            // Every property marked with PropertyData, including inherited marks, is moved off its
            // default, so a clone that dropped a setting would show a difference.
            foreach (var property in type.GetProperties().Where(p => p.IsDefined(typeof(PropertyData), true)))
            {
                var value = property.GetValue(task);
                // Bools flip and strings become "changed". Thresholds shift by one on each axis,
                // or become null in the second case. Enums step to the next underlying value, and
                // numbers gain 3, converted back to the property's type.
                property.SetValue(task, value switch
                {
                    bool b => !b,
                    string _ => "changed",
                    Threshold t => unsetThresholds ? null : new Threshold(t.X + 1, t.Y - 1),
                    Enum e => Enum.ToObject(property.PropertyType, Convert.ToInt32(e) + 1),
                    _ => Convert.ChangeType(Convert.ToDouble(value) + 3, property.PropertyType),
                });
            }
            var original = ObjectSummary.Summarize(task, new[] { typeof(PropertyData) }).Properties;
            var clone = ObjectSummary.Summarize(TaskClonner.DeepCloneTask(task), new[] { typeof(PropertyData) }).Properties;
            // Each summarized property is joined with '=' and the two lists are compared in order.
            Assert.Equal(original.Select(p => string.Join("=", p)), clone.Select(p => string.Join("=", p)));
        }
    }
}
