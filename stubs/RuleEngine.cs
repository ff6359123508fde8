// Stand-in for the host SDK's rule engine (Aspex.RuleEngine) and knowledge base (ThermoScientific.KnowledgeBase):
// a rule file read as its rules, and the blackboard a recipe keeps facts on. A rule file here holds one rule
// per line, "name: condition"; lines without a name are passed over.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Aspex.RuleEngine
{
    public class ZrrRule
    {
        public ZrrRule(string ruleName) { RuleName = ruleName; }
        public string RuleName { get; }
    }

    public class ZrrRuleEngine
    {
        public ZrrRuleEngine(string fileName, bool compile)
        {
            Rules = File.ReadAllLines(fileName).Select(l => l.Split(new[] { ':' }, 2))
                .Where(p => p.Length == 2 && p[0].Trim().Length > 0).Select(p => new ZrrRule(p[0].Trim())).ToArray();
        }

        public ZrrRule[] Rules { get; }
    }
}

namespace ThermoScientific.KnowledgeBase
{
    public class Blackboard
    {
        private readonly List<object> _facts = new List<object>();
        public IEnumerable<object> Facts => _facts;
        public void Add(object fact) => _facts.Add(fact);
    }
}
