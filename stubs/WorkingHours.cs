// Stand-in for the host's working-hours settings (Aspex.Engine.SydaLia.WorkingHours): the wake times the
// machine keeps for each day, shared by every reader like the machine's settings file; all disabled until the
// host sets them.
using System;
using System.Collections.Generic;

namespace Aspex.Engine.SydaLia.WorkingHours
{
    public class Setting<T>
    {
        private static readonly Dictionary<string, T> Machine = new Dictionary<string, T>();
        private readonly string _name;
        public Setting(string name) { _name = name; }
        public T Value { get => Machine.TryGetValue(_name, out var value) ? value : default; set => Machine[_name] = value; }
        public T GetValue() => Value;
    }

    public class WorkingHoursSettings
    {
        public readonly Setting<bool> MondayWakeEnabled = new Setting<bool>("MondayWakeEnabled"), TuesdayWakeEnabled = new Setting<bool>("TuesdayWakeEnabled"),
            WednesdayWakeEnabled = new Setting<bool>("WednesdayWakeEnabled"), ThursdayWakeEnabled = new Setting<bool>("ThursdayWakeEnabled"),
            FridayWakeEnabled = new Setting<bool>("FridayWakeEnabled"), SaturdayWakeEnabled = new Setting<bool>("SaturdayWakeEnabled"), SundayWakeEnabled = new Setting<bool>("SundayWakeEnabled");
        public readonly Setting<TimeSpan> MondayWakeTime = new Setting<TimeSpan>("MondayWakeTime"), TuesdayWakeTime = new Setting<TimeSpan>("TuesdayWakeTime"),
            WednesdayWakeTime = new Setting<TimeSpan>("WednesdayWakeTime"), ThursdayWakeTime = new Setting<TimeSpan>("ThursdayWakeTime"),
            FridayWakeTime = new Setting<TimeSpan>("FridayWakeTime"), SaturdayWakeTime = new Setting<TimeSpan>("SaturdayWakeTime"), SundayWakeTime = new Setting<TimeSpan>("SundayWakeTime");
    }
}
