/*
 * Declares an interface exposing a read-only int ID and a Files sequence of strings.
 */
using System.Collections.Generic;

namespace RAFA.Tasks
{
    public interface ITaskWithFiles
    {
        int ID { get; }
        IEnumerable<string> Files { get; }
    }
}
