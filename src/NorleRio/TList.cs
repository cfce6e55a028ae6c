using System.Collections.Generic;

namespace NorleRio
{
    /// <summary>
    /// A typed list: Count, the indexer, Add and RemoveAt.
    /// </summary>
    public class TList<T> : List<T>
    {
    }
}
