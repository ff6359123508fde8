namespace RAFA { public class RafaRecipe {} }
namespace RAFA.Tasks { 
  public abstract class AnalyzeStagePointTaskBase : Task2, ThermoScientific.RAFA.ITask { public ThermoScientific.Localization.LocalizedString LocalizedName => null; public int ID {get;set;} public bool StopOnFailure {get;set;} public int TimeOutValue => 0; public ThermoScientific.RAFA.Enums.TaskStyle Style {get;set;} public bool UseStub {get;set;} public bool UseStubIndex {get;set;} public uint StubIndex {get;set;} public bool IsQC {get;set;} public bool IsAnalyzeStagePointTaskBase {get;set;} public void Wipe(object d=null){} public string StubName {get;set;} public bool UseMagnification; public double Magnification, AfaFieldSize; public int SearchDimensions, MaxFields, MaxParticles; public double MaxDuration; public bool CollectEDS, AdjustableOverscan; }
  public class SampleControlTask {}
}
