// Stand-in for CSLA .NET, written from the callers in src/.
using System;

namespace Csla
{
    /// <summary>Read-only business object; filled by its private Child_Fetch through the data portal.</summary>
    [Serializable]
    public abstract class ReadOnlyBase<T> where T : ReadOnlyBase<T>
    {
    }
}
