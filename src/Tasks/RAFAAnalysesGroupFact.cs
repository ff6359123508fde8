namespace RAFA.Tasks
{
    using System.Collections.ObjectModel;

    /// <summary>
    /// The analysis groups of a recipe, kept as one fact on the recipe's blackboard.
    /// </summary>
    public class RAFAAnalysesGroupFact
    {
        public ObservableCollection<RafaAnalysesGroupRule> AnalysesRuleList { get; } = new ObservableCollection<RafaAnalysesGroupRule>();
    }
}
