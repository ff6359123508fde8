using Aspex.Internal.SDK;
using RAFA.Tasks;
using ThermoScientific.AFA.Enums;
using Xunit;

namespace RAFA.Tests
{
    public class StageTests
    {
        [Fact]
        public void SampleControlMovesTheHolderToTheTargetState()
        {
            var host = new Host(SEMModelType.PhenomProSuite, holderLoaded: false);
            Assert.True(host.Run(new SampleControlTask { TargetState = PhenomState.Hovered }));
            Assert.Equal((float)PhenomState.Hovered, host.Instrument.VirtualSEM.Phenom.DoorAndHolderStatus.Val);
            Assert.Equal(0u, host.Instrument.VirtualSEM.Phenom.InTransition.EnginePos);
        }
    }
}
