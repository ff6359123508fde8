namespace RAFA { public class RafaRecipe { public ThermoScientific.KnowledgeBase.Blackboard MyBlackboard { get; } = new(); } }
namespace RAFA.Tasks { 
  public class SampleControlTask {}
}
