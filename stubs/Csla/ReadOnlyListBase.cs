// Stand-in for CSLA .NET, written from the callers in src/.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Csla
{
    /// <summary>Read-only list filled by its private DataPortal_Fetch through the data portal.</summary>
    [Serializable]
    public abstract class ReadOnlyListBase<T, C> : BindingList<C> where T : ReadOnlyListBase<T, C>
    {
        public void AddRange(IEnumerable<C> range)
        {
            foreach (C item in range)
                Add(item);
        }
    }
}
