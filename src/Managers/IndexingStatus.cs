/*
 * Indexing states; NotIndexed is member zero, so it is the default value.
 */
using WellaVik.ProjectIndexer;
using System.Collections.Concurrent;

namespace WellaVik.Managers
{
    public enum IndexingStatus
    {
        NotIndexed,
        Processing,
        Indexed,
        Error,
    }
}
