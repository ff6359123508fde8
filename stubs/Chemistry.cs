// Stand-in for the host SDK's chemistry tables (ThermoScientific.Chemistry): the elements by atomic number with
// their symbols and, for the elements EDS standards are commonly made of, their basic X-ray emission lines (energy
// in eV and weight within the element's spectrum).
using System.Linq;

namespace ThermoScientific.Chemistry
{
    public enum EmissionLineId { Ka, Kb, La }

    public class EmissionLine
    {
        public EmissionLine(int atomicNumber, EmissionLineId id, double energy, double weight)
        {
            AtomicNumber = atomicNumber; Id = id; Energy = energy; Weight = weight;
        }

        public int AtomicNumber { get; }
        public EmissionLineId Id { get; }
        /// <summary>The line's energy in eV.</summary>
        public double Energy { get; }
        /// <summary>The line's share of its element's emission, relative to the strongest line (1).</summary>
        public double Weight { get; }
    }

    public class ChemicalElement
    {
        internal ChemicalElement(int atomicNumber, string symbol, params (EmissionLineId Id, double Energy, double Weight)[] lines)
        {
            AtomicNumber = atomicNumber;
            Symbol = symbol;
            BasicEmissionLines = lines.Select(l => new EmissionLine(atomicNumber, l.Id, l.Energy, l.Weight)).ToArray();
        }

        public int AtomicNumber { get; }
        public string Symbol { get; }
        public EmissionLine[] BasicEmissionLines { get; }
    }

    public static class ChemicalElements
    {
        public static readonly string[] Symbols = ("H He Li Be B C N O F Ne Na Mg Al Si P S Cl Ar K Ca Sc Ti V Cr Mn Fe Co Ni Cu Zn Ga Ge As Se Br Kr " +
            "Rb Sr Y Zr Nb Mo Tc Ru Rh Pd Ag Cd In Sn Sb Te I Xe Cs Ba La Ce Pr Nd Pm Sm Eu Gd Tb Dy Ho Er Tm Yb Lu Hf Ta W Re Os Ir Pt Au Hg " +
            "Tl Pb Bi Po At Rn Fr Ra Ac Th Pa U").Split(' ');

        private static readonly (EmissionLineId, double, double)[][] Lines = new (EmissionLineId, double, double)[93][];

        static ChemicalElements()
        {
            Lines[6] = new[] { (EmissionLineId.Ka, 277.0, 1.0) };
            Lines[7] = new[] { (EmissionLineId.Ka, 392.4, 1.0) };
            Lines[8] = new[] { (EmissionLineId.Ka, 524.9, 1.0) };
            Lines[11] = new[] { (EmissionLineId.Ka, 1041.0, 1.0) };
            Lines[12] = new[] { (EmissionLineId.Ka, 1253.6, 1.0) };
            Lines[13] = new[] { (EmissionLineId.Ka, 1486.7, 1.0), (EmissionLineId.Kb, 1557.4, 0.02) };
            Lines[14] = new[] { (EmissionLineId.Ka, 1739.9, 1.0), (EmissionLineId.Kb, 1835.9, 0.03) };
            Lines[22] = new[] { (EmissionLineId.Ka, 4510.8, 1.0), (EmissionLineId.Kb, 4931.8, 0.13), (EmissionLineId.La, 452.2, 0.1) };
            Lines[24] = new[] { (EmissionLineId.Ka, 5414.7, 1.0), (EmissionLineId.Kb, 5946.7, 0.13), (EmissionLineId.La, 572.8, 0.1) };
            Lines[25] = new[] { (EmissionLineId.Ka, 5898.8, 1.0), (EmissionLineId.Kb, 6490.5, 0.13), (EmissionLineId.La, 637.4, 0.1) };
            Lines[26] = new[] { (EmissionLineId.Ka, 6403.8, 1.0), (EmissionLineId.Kb, 7058.0, 0.13), (EmissionLineId.La, 705.0, 0.1) };
            Lines[28] = new[] { (EmissionLineId.Ka, 7478.2, 1.0), (EmissionLineId.Kb, 8264.7, 0.13), (EmissionLineId.La, 851.5, 0.12) };
            Lines[29] = new[] { (EmissionLineId.Ka, 8047.8, 1.0), (EmissionLineId.Kb, 8905.3, 0.13), (EmissionLineId.La, 929.7, 0.15) };
            Lines[30] = new[] { (EmissionLineId.Ka, 8638.9, 1.0), (EmissionLineId.Kb, 9572.0, 0.13), (EmissionLineId.La, 1011.7, 0.15) };
        }

        public static ChemicalElement C => GetElement(6);
        public static ChemicalElement Al => GetElement(13);
        public static ChemicalElement Cu => GetElement(29);

        public static ChemicalElement GetElement(int atomicNumber)
            => new ChemicalElement(atomicNumber, Symbols[atomicNumber - 1], Lines[atomicNumber] ?? new (EmissionLineId, double, double)[0]);
    }
}
