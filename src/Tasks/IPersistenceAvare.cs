/*
 * Declares one parameterless Saving method, the only member an implementing type must provide.
 */
namespace RAFA.Tasks
{
    public interface IPersistenceAvare
    {
        void Saving();
    }
}
