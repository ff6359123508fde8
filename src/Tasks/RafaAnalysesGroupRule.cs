namespace RAFA.Tasks
{
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using Aspex.RuleEngine;
    using ThermoScientific.Utils;

    /// <summary>
    /// An analysis group: the classification rules whose particles count together across the group's tasks. The
    /// threshold and tasks it is made with are not kept: nothing reads them.
    /// </summary>
    public class RafaAnalysesGroupRule : Notifies
    {
        private string _name;

        public RafaAnalysesGroupRule(int id, string name, ObservableCollection<ZrrRule> rules, double threshold, List<Task> tasks)
        {
            Id = id;
            _name = name;
            Rules = rules;
        }

        public int Id { get; }
        public string Name { get => _name; set { _name = value; OnPropertyChanged(nameof(Name)); } }
        public ObservableCollection<ZrrRule> Rules { get; }
    }
}
