// Stand-in for CSLA .NET, written from the callers in src/.
using System;

namespace Csla
{
    /// <summary>Marks a data portal method as running locally; everything runs locally here.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RunLocalAttribute : Attribute
    {
    }
}
