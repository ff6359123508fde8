// Stand-in for the host SDK's particle data (ThermoScientific.AFA.DataTypes): a particle as the values the
// analysis measured, keyed by token (bound box in pixels of the search resolution, area in square micrometres).
using System.Collections.Generic;

namespace ThermoScientific.AFA.DataTypes
{
    public enum ApaTokens
    {
        ApaAnalysisMatchRuleSaveParticleOption, ApaClassificationRuleMatch, ApaFastEDSMaxInt, ApaFieldTotalMagnification,
        ApaParticleArea, ApaParticleDensity, ApaParticleMass, ApaTknContoured_Particle_Bound_Box_Min_X, ApaTknContoured_Particle_Bound_Box_Min_Y,
        ApaTknContoured_Particle_Bound_Box_Width, ApaTknContoured_Particle_Bound_Box_Height,
        ApaEdsSpecies_Atomic, ApaEdsSpecies_Atomic0, ApaEdsSpecies_Atomic1, ApaEdsSpecies_Atomic2, ApaEdsSpecies_Atomic3, ApaEdsSpecies_AtomicPercent,
        ApaEdsSpecies_Weight, ApaEdsSpecies_Weight0, ApaEdsSpecies_Weight1, ApaEdsSpecies_Weight2, ApaEdsSpecies_Weight3,
        ApaEdsWT_Percent0, ApaEdsWT_Percent1, ApaEdsWT_Percent2, ApaEdsWT_Percent3
    }

    public class TokenValueMap
    {
        private readonly Dictionary<ApaTokens, float> _values = new Dictionary<ApaTokens, float>();
        public float this[ApaTokens token] { get => _values[token]; set => _values[token] = value; }
        public bool HasToken(ApaTokens token) => _values.ContainsKey(token);
    }
}
