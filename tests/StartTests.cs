using System;
using System.Diagnostics;
using Aspex.Engine.SydaLia.WorkingHours;
using Aspex.Internal.SDK;
using ThermoScientific.AFA.Enums;
using System.Linq;
using RAFA.Tasks;
using ThermoScientific.RAFA.Enums;
using Xunit;

namespace RAFA.Tests
{
    public class StartTests
    {
        [Fact]
        public void PauseSucceedsAfterItsSeconds()
        {
            var host = new Host();
            var pause = new PauseTask { SecondsToPause = 1 };
            var watch = Stopwatch.StartNew();
            Assert.True(host.Run(pause));
            Assert.InRange(watch.ElapsedMilliseconds, 950, 5000);
            Assert.Contains(host.Announcements, a => a.Summaries.Single().State == TaskStatus.Succeeded);
        }

        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void PowerSwitchesTheInstrument(bool beamOn, bool systemOn)
        {
            var host = new Host(beamOn: beamOn);
            var power = new PowerTask { SystemOn = systemOn };
            Assert.True(host.Run(power));
            Assert.Equal(systemOn ? 1u : 0u, host.Instrument.VirtualSEM.MainOnOff.EnginePos);
            Assert.Equal(TaskStatus.Succeeded, host.Announcements.Last(a => a.Summaries[0].State != TaskStatus.Unloading && a.Summaries[0].State != TaskStatus.Unloaded).Summaries[0].State);
        }

        [Fact]
        public void PowerOffIsSkippedRightAfterAScheduledWake()
        {
            var woke = DateTime.Now.AddHours(-1);
            var day = typeof(WorkingHoursSettings).GetField(woke.DayOfWeek + "WakeEnabled");
            var wake = new WorkingHoursSettings();
            ((Setting<bool>)day.GetValue(wake)).Value = true;
            ((Setting<TimeSpan>)typeof(WorkingHoursSettings).GetField(woke.DayOfWeek + "WakeTime").GetValue(wake)).Value = woke.TimeOfDay;
            var host = new Host(SEMModelType.SydaLiaMicrogel);
            try { Assert.True(host.Run(new PowerTask { SystemOn = false })); }
            finally { ((Setting<bool>)day.GetValue(wake)).Value = false; }
            Assert.Equal((float)SEMState.On, host.Instrument.VirtualSEM.Phenom.State.Val);
        }

        [Fact]
        public void PowerThatTheSwitchDoesNotFollowFailsAndStopsTheRun()
        {
            var host = new Host(beamOn: false);
            host.Instrument.VirtualSEM.MainOnOff.Stuck = true;
            var pause = new PauseTask();
            Assert.False(host.Run(new PowerTask { SystemOn = true, StopOnFailure = true }, pause));
            Assert.Equal(TaskStatus.Uninitialized, pause.CurrentStatus);
            Assert.Contains(host.Announcements, a => a.Summaries[0].State == TaskStatus.Failed && a.Summaries[0].WasFailed);
        }
    }
}
