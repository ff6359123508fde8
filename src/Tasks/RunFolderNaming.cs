/*
 * Declares three run folder naming choices, where Default is 0, the value an unset field takes.
 */
namespace RAFA.Tasks
{
    public enum RunFolderNaming
    {
        Default,
        BySampleNumber,
        ByDescription
    }
}
