// Stand-in for CSLA .NET, written from the callers in src/.
using System;
using System.Collections.Generic;
using System.Data.Objects;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Csla.Data
{
    /// <summary>
    /// Shares one ObjectContext per connection string (and context type) on a thread while managers are
    /// nested; the context is disposed with the last manager.
    /// </summary>
    public class ObjectContextManager<C> : IDisposable where C : ObjectContext
    {
        [ThreadStatic]
        private static Dictionary<string, ObjectContextManager<C>> _managers;

        private readonly Dictionary<string, ObjectContextManager<C>> _owner;
        private readonly string _key;
        private int _refCount;

        private ObjectContextManager(Dictionary<string, ObjectContextManager<C>> owner, string key, string connectionString)
        {
            _owner = owner;
            _key = key;
            try
            {
                ObjectContext = (C)Activator.CreateInstance(typeof(C), connectionString);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        public C ObjectContext { get; }

        /// <summary>The manager for an entity connection string (not a configuration name).</summary>
        public static ObjectContextManager<C> GetManager(string connectionString)
        {
            return GetManager(connectionString, true);
        }

        /// <summary>Same as GetManager(connectionString): the callers always pass a connection string.</summary>
        public static ObjectContextManager<C> GetManager(string connectionString, bool isDatabaseName)
        {
            if (_managers == null)
                _managers = new Dictionary<string, ObjectContextManager<C>>();
            string key = connectionString ?? string.Empty;
            if (!_managers.TryGetValue(key, out ObjectContextManager<C> manager))
            {
                manager = new ObjectContextManager<C>(_managers, key, connectionString);
                _managers.Add(key, manager);
            }
            manager._refCount++;
            return manager;
        }

        public void Dispose()
        {
            if (_refCount == 0)
                return;
            if (--_refCount == 0)
            {
                _owner.Remove(_key);
                ObjectContext.Dispose();
            }
        }
    }
}
