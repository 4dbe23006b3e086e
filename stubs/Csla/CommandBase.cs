// Stand-in for CSLA .NET, written from the callers in src/.
using System;

namespace Csla
{
    /// <summary>Command object run by DataPortal.Execute.</summary>
    [Serializable]
    public abstract class CommandBase<T> where T : CommandBase<T>
    {
        protected virtual void DataPortal_Execute()
        {
            throw new NotSupportedException(GetType().FullName + " does not implement DataPortal_Execute.");
        }
    }
}
