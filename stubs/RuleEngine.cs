// Stand-in for the host SDK's rule engine (Aspex.RuleEngine) and knowledge base (ThermoScientific.KnowledgeBase):
// a rule file read as its rules, a particle classified by the first rule it meets, and the blackboard a recipe
// keeps facts on. A rule file here holds one rule per line, "name: condition"; lines without a name are passed
// over. A condition is "true" or a particle token, a comparison and a number, such as "Area < 10".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ThermoScientific.AFA.DataTypes;

namespace Aspex.RuleEngine
{
    /// <summary>What is kept of a particle of a class.</summary>
    public enum ParticleSaveOption { SaveWithImage }

    public static class ParticleSaveOptionExtensions
    {
        public static bool IsSaveImageAction(this ParticleSaveOption option) => option == ParticleSaveOption.SaveWithImage;
    }

    public class ZrrRule
    {
        public ZrrRule(string ruleName, string condition = "true") { RuleName = ruleName; Condition = condition; }
        public string RuleName { get; }
        public string Condition { get; }
        /// <summary>Every particle of a class is saved with its image; SaveFirst and SaveEvery 0 thin nothing out.</summary>
        public ParticleSaveOption ParticleSaveOption => ParticleSaveOption.SaveWithImage;
        public int SaveFirst => 0;
        public int SaveEvery => 0;

        /// <summary>A token is named as in ApaTokens, with or without its "Apa" or "ApaParticle" start.</summary>
        public bool Matches(TokenValueMap particle)
        {
            var parts = Condition.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 1)
                return parts[0].Equals("true", StringComparison.OrdinalIgnoreCase);
            var token = new[] { parts[0], "Apa" + parts[0], "ApaParticle" + parts[0] }.Where(n => Enum.IsDefined(typeof(ApaTokens), n))
                .Select(n => (ApaTokens?)Enum.Parse(typeof(ApaTokens), n)).FirstOrDefault();
            if (parts.Length != 3 || token == null || !particle.HasToken(token.Value) || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var limit))
                return false;
            var value = particle[token.Value];
            switch (parts[1])
            {
                case "<": return value < limit;
                case "<=": return value <= limit;
                case ">": return value > limit;
                case ">=": return value >= limit;
                case "==": return value == limit;
                case "!=": return value != limit;
                default: return false;
            }
        }
    }

    public class ZrrRuleEngine
    {
        public ZrrRuleEngine(string fileName, bool compile)
        {
            Rules = File.ReadAllLines(fileName).Select(l => l.Split(new[] { ':' }, 2))
                .Where(p => p.Length == 2 && p[0].Trim().Length > 0).Select(p => new ZrrRule(p[0].Trim(), p[1].Trim())).ToArray();
        }

        public ZrrRule[] Rules { get; }

        /// <summary>The index of the first rule the particle meets, -1 when it meets none.</summary>
        public int Match(TokenValueMap particle) => Array.FindIndex(Rules, r => r.Matches(particle));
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
