using System;
using System.Collections.Generic;
using System.Linq;

namespace RAFA
{
   /// <summary>
   /// The tasks of one duration group of a run: how many there are, how long the finished ones took and how many
   /// AFA fields their stub gives.
   /// </summary>
   public class TaskDurationTrackingItem
   {
      private readonly int _totalCount;
      private readonly List<TimeSpan> _durations = new List<TimeSpan>();

      public TaskDurationTrackingItem(int totalCount, AfaTimeLimitsKey timeLimitsKey, int? maximalRenderedFields)
      {
         _totalCount = totalCount;
         TimeLimitsKey = timeLimitsKey;
         MaximalRenderedFields = maximalRenderedFields;
      }

      public AfaTimeLimitsKey TimeLimitsKey { get; }

      public int? MaximalRenderedFields { get; }

      public int Finished => _durations.Count;

      public int Unfinished => Math.Max(_totalCount - Finished, 0);

      public TimeSpan AverageDuration => Finished == 0 ? TimeSpan.Zero : TimeSpan.FromTicks((long)_durations.Average(d => d.Ticks));

      public void AddTaskDurationWhenFinished(TimeSpan duration) => _durations.Add(duration);
   }
}
