using System;
using System.Collections.Generic;
using System.Linq;
using ThermoScientific.File.Stage;
using ThermoScientific.RAFA;
using RAFA.Tasks;

namespace RAFA
{
    /// <summary>
    /// Identifies tasks that would lay out the same number of AFA fields on a stub. As a struct it
    /// compares by value, which is what lets it work as a dictionary key.
    /// </summary>
    public struct AfaFieldsForStubKey
    {
        public string StubName { get; }
        public bool UseMagnification { get; }
        public double Magnification { get; }
        public double FieldSize { get; }
        public int SearchDimensions { get; }

        public AfaFieldsForStubKey(string stubName, bool useMag, double mag, double fieldSize, int searchDim)
        {
            StubName = stubName;
            UseMagnification = useMag;
            Magnification = mag;
            FieldSize = fieldSize;
            SearchDimensions = searchDim;
        }

        public static AfaFieldsForStubKey Create(ITask task)
        {
            var stubName = "";
            var useMag = false;
            var magnification = 0.0;
            var fieldSize = 0.0;
            var searchDim = 0;

            if (task is AnalyzeStagePointTaskBase analyzeStagePointTaskBase)
            {
                stubName = analyzeStagePointTaskBase.StubName;
                useMag = analyzeStagePointTaskBase.UseMagnification;
                magnification = analyzeStagePointTaskBase.Magnification;
                fieldSize = analyzeStagePointTaskBase.AfaFieldSize;
                searchDim = analyzeStagePointTaskBase.SearchDimensions;
            }

            return new AfaFieldsForStubKey(stubName, useMag, magnification, fieldSize, searchDim);
        }
    }

    public struct TimeLimits
    {
        public int MaxFields { get; }
        public int MaxParticles { get; }
        public TimeSpan MaxTime { get; }
        public bool CollectEds { get; }
        public TimeLimits(int maxFields, int maxParticles, TimeSpan maxTime, bool collectEds)
        {
            MaxFields = maxFields;
            MaxParticles = maxParticles;
            MaxTime = maxTime;
            CollectEds = collectEds;
        }
    }


    /// <summary>
    /// Groups tasks whose durations are expected to be comparable. The task type name is part of
    /// the key, so tasks with identical settings but different types are tracked apart. Tasks that
    /// are not AnalyzeStagePointTaskBase get null limits and zeroed AFA settings.
    /// </summary>
    public struct AfaTimeLimitsKey
    {
        public string TaskName { get; }
        public string StubName { get; }
        public TimeLimits? TimeLimits { get; }
        public bool UseMagnification { get; }
        public double Magnification { get; }
        public double FieldSize { get; }
        public int SearchDimensions { get; }

        public AfaTimeLimitsKey(string taskName, string stubName, TimeLimits? timeLimits, bool useMag, double mag, double fieldSize, int searchDim)
        {
            TaskName = taskName;
            StubName = stubName;
            TimeLimits = timeLimits;
            UseMagnification = useMag;
            Magnification = mag;
            FieldSize = fieldSize;
            SearchDimensions = searchDim;
        }

        public static AfaTimeLimitsKey Create(ITask task)
        {
            TimeLimits? timeLimits = null;
            var useMag = false;
            var magnification = 0.0;
            var fieldSize = 0.0;
            var searchDim = 0;
            if (task is AnalyzeStagePointTaskBase analyzeStagePointTaskBase)
            {
                // MaxDuration is read as minutes.
                timeLimits = new TimeLimits(analyzeStagePointTaskBase.MaxFields, analyzeStagePointTaskBase.MaxParticles, TimeSpan.FromMinutes(analyzeStagePointTaskBase.MaxDuration), analyzeStagePointTaskBase.CollectEDS);
                useMag = analyzeStagePointTaskBase.UseMagnification;
                magnification = analyzeStagePointTaskBase.Magnification;
                fieldSize = analyzeStagePointTaskBase.AfaFieldSize;
                searchDim = analyzeStagePointTaskBase.SearchDimensions;
            }
            return new AfaTimeLimitsKey(task.GetType().Name, task.StubName, timeLimits, useMag, magnification, fieldSize, searchDim);
        }
    }

    public class RafaDurationEstimate
    {
        private int _globalFieldFinishedCounter;
        private TimeSpan _globalFieldTimeSum = TimeSpan.Zero;
        private int _globalParticleCount;

        private TimeSpan _runDuration = TimeSpan.Zero;
        private int _runFieldsFinished;
        private int _runParticleCount;

        private DateTime _taskStartTime;
        private DateTime _fieldStartTime;
        private TaskDurationTrackingItem _afaTrackingItem;

        private readonly Dictionary<AfaTimeLimitsKey, TaskDurationTrackingItem> _taskDurationDb = new Dictionary<AfaTimeLimitsKey, TaskDurationTrackingItem>();

        private Func<float> _getStageWidth;
        private Func<float> _getStageHeight;
        private Func<float> _getDisplayWidth;
        private Func<StgFile> _getStageFile;
        private Action<TimeSpan> _sendRemainingTime;

        public void SetExecutionTasks(List<ITask> tasks, 
                                    Func<StgFile> getStageFile,
                                    Func<float> getStageWidth,
                                    Func<float> getStageHeight,
                                    Func<float> getDisplayWidth,
                                    Action<TimeSpan> sendRemainingTime
                                    )
        {
            // Drops the groups from any earlier task list so stale keys do not add to the
            // estimate.
            _taskDurationDb.Clear();

            _sendRemainingTime = sendRemainingTime;
            _getStageFile = getStageFile;
            _getDisplayWidth = getDisplayWidth;
            _getStageHeight = getStageHeight;
            _getStageWidth = getStageWidth;

            // Grouping by set of values that, if the same, result in comparable task durations
            // Separate this out by time limits key. Within this key, I can sum by the AFA fields key.
            // Tasks with different overscans that have the same time limits, will have different numbers of afa fields.
            var groupedByTimeLimitsKey = tasks.GroupBy(AfaTimeLimitsKey.Create).ToList();
            // Field counts per stub and AFA settings, found by laying out the fields on the stage
            // file. A group whose task has AdjustableOverscan lays its fields by field size,
            // whatever UseMagnification says.
            var afaFieldsCountDb = tasks.Where(t => t is AnalyzeStagePointTaskBase).Cast<AnalyzeStagePointTaskBase>().GroupBy(AfaFieldsForStubKey.Create).ToDictionary(v => v.Key, v =>
            {
                // Check if analyze stage point task base wants to do "more" afa fields than the common tasks that use above magnification as search dimension basis
                if (v.First().AdjustableOverscan)
                {
                    return CreateRAFAStageFields(_getStageFile()[v.Key.StubName], false, v.Key.Magnification, v.Key.FieldSize, v.Key.SearchDimensions).Count();
                }

                return CreateRAFAStageFields(_getStageFile()[v.Key.StubName], v.Key.UseMagnification, v.Key.Magnification, v.Key.FieldSize, v.Key.SearchDimensions).Count();
            });

            foreach (var grouping in groupedByTimeLimitsKey)
            {
                var groupingKey = grouping.Key;
                var afaKey = new AfaFieldsForStubKey(groupingKey.StubName,
                    groupingKey.UseMagnification,
                    groupingKey.Magnification,
                    groupingKey.FieldSize, groupingKey.SearchDimensions);

                // Groups with no matching field count get null MaximalRenderedFields. Later
                // estimates for them then fall back to the average duration or the fixed hour.
                var exists = afaFieldsCountDb.TryGetValue(afaKey, out var afaFields);

                var totalCount = grouping.Count();

                var trackingItem = new TaskDurationTrackingItem(totalCount, groupingKey, exists ? (int?)afaFields : null);

                _taskDurationDb[grouping.Key] = trackingItem;
            }
        }

        /// <summary>
        /// Resets the run and global counters. Call this before the first field so averages do not
        /// carry over from an earlier run.
        /// </summary>
        public void StartRafa()
        {
            _globalFieldFinishedCounter = 0;
            _globalFieldTimeSum = TimeSpan.Zero;
            _globalParticleCount = 0;
            _runParticleCount = 0;
            _runDuration = TimeSpan.Zero;
            _runFieldsFinished = 0;
        }

        /// <summary>
        ///     Create an overscanned collection of fields to estimate afa field count
        /// </summary>
        private IEnumerable<StageField> CreateRAFAStageFields(Stub source, bool pUseMagnification, double pMag, double pFieldSize, double pSearchDim)
        {
            var stageWidth = _getStageWidth();
            var stageHeight = _getStageHeight();
            var displayWidth = _getDisplayWidth();
            // Spacing always equals searchDim times afaFieldSize. In magnification mode, display
            // 100, mag 10 and searchDim 2 give a field of 5 and a spacing of 10. Otherwise
            // fieldSize 200 and searchDim 4 give a field of 50 and a spacing of 200.
            var afaFieldSize = pUseMagnification ? displayWidth / (pMag * pSearchDim) : pFieldSize / pSearchDim;
            var newSpacing = Math.Abs(pSearchDim * afaFieldSize);
            return StageController.CreateStageFields(source, stageWidth, stageHeight, (float)newSpacing);
        }

        public void StartField()
        {
            _fieldStartTime = DateTime.Now;
        }

        public void StopField()
        {
            // Uses wall-clock time, so pauses during a field count toward its duration.
            var fieldDuration = DateTime.Now - _fieldStartTime;
            _runDuration += fieldDuration;
            _globalFieldTimeSum += fieldDuration;
            _runFieldsFinished++;
            _globalFieldFinishedCounter++;
            // Passes true so the group of the task in progress is estimated from its live field,
            // particle and time progress.
            _sendRemainingTime(CalculateRemainingTime(true));
        }

        public void AddParticle()
        {
            // Particles feed both the global per-particle average and the per-task particle limit
            // check.
            _globalParticleCount++;
            _runParticleCount++;
        }

        public void StartTask(ITask task)
        {
            _taskStartTime = DateTime.Now;
            // Resets the particle count for each task, because MaxParticles applies per task.
            _runParticleCount = 0;

            var afaKey = AfaTimeLimitsKey.Create(task);
            // The task must be in the list given to SetExecutionTasks, or the indexer throws.
            _afaTrackingItem = _taskDurationDb[afaKey];
        }

        public void StopTask(ITask task)
        {
            var diff = DateTime.Now - _taskStartTime;

            var keyCombination = AfaTimeLimitsKey.Create(task);
            _taskDurationDb[keyCombination].AddTaskDurationWhenFinished(diff);
            _sendRemainingTime(CalculateRemainingTime());

            // Clears the per-task progress after reporting, so the next task's per-field average
            // starts fresh.
            _runFieldsFinished = 0;
            _runDuration = TimeSpan.Zero;
            _runParticleCount = 0;
        }

        private TimeSpan CalculateRemainingTime(bool fieldEnded = false)
        {
            var taskRemainingTime = TimeSpan.Zero;
            // Sums the remaining time over every group of tasks.
            foreach (var groupedTasks in _taskDurationDb.Keys)
            {
                var trackingItem = _taskDurationDb[groupedTasks];

                var tasksRemainingCount = trackingItem.Unfinished;
                // Adjust for in-progress afa tasks.
                // We can determine how many afa tasks remain.
                if (_afaTrackingItem.TimeLimitsKey.Equals(groupedTasks) && fieldEnded &&
                    _afaTrackingItem.TimeLimitsKey.TimeLimits != null)
                    if (_afaTrackingItem.MaximalRenderedFields != null)
                    {
                        // Subtract one from latest run
                        // If the maximal rendered fields turns out smaller than the time limit max fields, then use that value.
                        tasksRemainingCount = Math.Max(trackingItem.Unfinished - 1, 0);
                        // Only the group of the running task gets the in-progress estimate. Its
                        // current task is taken out of the remaining count and estimated on its
                        // own.
                        var timeLimits = _afaTrackingItem.TimeLimitsKey.TimeLimits.Value;
                        var maxRenderedFields = _afaTrackingItem.MaximalRenderedFields.Value;
                        // The task ends at whichever comes first, its field limit or the fields
                        // that exist. For example, MaxFields 50 with 30 rendered fields gives 30.
                        var maxFields = Math.Min(timeLimits.MaxFields, maxRenderedFields);

                        // There are two scenarios here. 
                        // Our fields can be entirely empty of particles (especially at endlines or if there are additional fields with empty blank values to sort through.) In this case, using the estimated value of the time per particle will be wrong.
                        // Our fields can be full of particles. In this case, we can technically estimate the time per particle found.
                        // I believe the solution is to estimate the time to finish. We count the numbers of particles. If there are zero particles, we can assume 1 second per particle. 
                        // We count the number of fields that have had this task run on them so far, then use that information for estimating field times.

                        var particleTimeEstimate = _globalFieldTimeSum.TotalSeconds / _globalParticleCount;
                        if (_globalParticleCount <= 0)
                            particleTimeEstimate = 1;

                        // For example, MaxParticles 100, 40 particles so far and 0.5 s per
                        // particle give 30 s.
                        var particleTimeRemaining = (timeLimits.MaxParticles - _runParticleCount) * particleTimeEstimate;
                        var runTimeRemaining = (timeLimits.MaxTime - (DateTime.Now - _taskStartTime)).TotalSeconds;
                        // Counts at least one field so the per-field average never divides by
                        // zero.
                        var tempFieldsFinished = _runFieldsFinished <= 0 ? 1 : _runFieldsFinished;
                        var fieldTimeRemaining =
                            (maxFields - tempFieldsFinished) *
                            (_runDuration.TotalSeconds / tempFieldsFinished);

                        // The task stops at the first limit it reaches, so the smallest of the
                        // three estimates is used.
                        var currentTaskTimeRemaining = new List<double>
                        {
                            particleTimeRemaining,
                            runTimeRemaining,
                            fieldTimeRemaining
                        }.Min(v => GetSanitizedDouble(v));

                        taskRemainingTime += TimeSpan.FromSeconds(currentTaskTimeRemaining);
                    }
                
                // If there's nothing left, it's not going to show in the calculation output. Except there might be no tasks finished. In that case, we can do a general count estimate
                if (trackingItem.Finished == 0 && _globalFieldFinishedCounter != 0)
                    if (trackingItem.MaximalRenderedFields != null && trackingItem.TimeLimitsKey.TimeLimits != null)
                    {
                        var timeLimits = trackingItem.TimeLimitsKey.TimeLimits.Value;
                        var fieldTimeRemaining =
                            _globalFieldTimeSum.TotalSeconds / _globalFieldFinishedCounter * Math.Min(trackingItem.MaximalRenderedFields.Value, timeLimits.MaxFields);
                        var runTimeRemaining = timeLimits.MaxTime.TotalSeconds;
                        var particleTimeEstimate = _globalFieldTimeSum.TotalSeconds / _globalParticleCount;
                        var particlesTimeRemaining = timeLimits.MaxParticles * particleTimeEstimate;
                        var estimatesList = new List<double>
                        {
                            fieldTimeRemaining,
                            runTimeRemaining,
                            particlesTimeRemaining
                        };

                        // Scales the per-task estimate by the tasks still left in the group. The
                        // continue skips the average-duration fallback below.
                        taskRemainingTime += TimeSpan.FromSeconds(estimatesList.Min(v => GetSanitizedDouble(v)) * tasksRemainingCount);
                        continue;
                    }

                // Without data, tasks whose type name contains "Afa" are counted at one hour each.
                // Other tasks, and those once one of their group has finished, use the average
                // duration of finished tasks in their group.
                if (groupedTasks.TaskName.Contains("Afa") && trackingItem.Finished == 0)
                    taskRemainingTime += TimeSpan.FromSeconds(60 * 60 * tasksRemainingCount);
                else
                    taskRemainingTime += TimeSpan.FromSeconds(trackingItem.AverageDuration.TotalSeconds * tasksRemainingCount);
            }

            return taskRemainingTime;
        }

        /// <summary>
        /// Maps NaN to positive infinity. A NaN from a zero-by-zero division then can never be
        /// chosen as the minimum estimate.
        /// </summary>
        private double GetSanitizedDouble(double d)
        {
            if (!double.IsNaN(d))
                return d;
            return double.PositiveInfinity;
        }
    }
}
