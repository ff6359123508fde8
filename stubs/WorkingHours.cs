// Stand-in for the host's working-hours settings (Aspex.Engine.SydaLia.WorkingHours): the wake times a
// system keeps for each day, all disabled until the host sets them.
using System;

namespace Aspex.Engine.SydaLia.WorkingHours
{
    public class Setting<T>
    {
        public T Value { get; set; }
        public T GetValue() => Value;
    }

    public class WorkingHoursSettings
    {
        public readonly Setting<bool> MondayWakeEnabled = new Setting<bool>(), TuesdayWakeEnabled = new Setting<bool>(),
            WednesdayWakeEnabled = new Setting<bool>(), ThursdayWakeEnabled = new Setting<bool>(),
            FridayWakeEnabled = new Setting<bool>(), SaturdayWakeEnabled = new Setting<bool>(), SundayWakeEnabled = new Setting<bool>();
        public readonly Setting<TimeSpan> MondayWakeTime = new Setting<TimeSpan>(), TuesdayWakeTime = new Setting<TimeSpan>(),
            WednesdayWakeTime = new Setting<TimeSpan>(), ThursdayWakeTime = new Setting<TimeSpan>(),
            FridayWakeTime = new Setting<TimeSpan>(), SaturdayWakeTime = new Setting<TimeSpan>(), SundayWakeTime = new Setting<TimeSpan>();
    }
}
