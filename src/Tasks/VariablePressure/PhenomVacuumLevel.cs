/*
 * Declares three vacuum levels, from High as 0 to Low as 2.
 */
namespace RAFA.Tasks.VariablePressure
{
    public enum PhenomVacuumLevel
    {
        High,
        Medium,
        Low
    }
}
