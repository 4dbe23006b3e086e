// Stand-in for SQL Server (an ADO.NET provider over PostgreSQL), written for this project.
// Debian's Mono System.Data.Entity.dll has lost its embedded resources (EDM schema XSDs, SqlClient's
// ProviderManifest.xml, ...); loading any model then fails with a NullReferenceException in
// XmlReader.CalcBufferSize. This assembly carries identically named copies (extracted at build time from
// the EntityFramework 6.4.4 package, see SqlServer.csproj) and hands them out through
// AppDomain.ResourceResolve, which Mono raises when an assembly lacks a requested resource.

using System;
using System.Collections.Generic;
using System.Reflection;

namespace SqlServerStandIn
{
    /// <summary>Serves the System.Data.Resources.* resources that Mono's System.Data.Entity misses.</summary>
    public static class EntityResources
    {
        /// <summary>Prefix of the resource names System.Data.Entity asks for.</summary>
        public const string Prefix = "System.Data.Resources.";

        private static readonly object Gate = new object();
        private static bool registered;
        private static HashSet<string> names;

        /// <summary>The resource names this assembly can serve.</summary>
        public static ICollection<string> Names
        {
            get
            {
                if (names == null)
                {
                    var set = new HashSet<string>(StringComparer.Ordinal);
                    foreach (string n in typeof(EntityResources).Assembly.GetManifestResourceNames())
                        if (n.StartsWith(Prefix, StringComparison.Ordinal))
                            set.Add(n);
                    names = set;
                }
                return names;
            }
        }

        /// <summary>Hooks AppDomain.CurrentDomain.ResourceResolve (once).</summary>
        public static void Register()
        {
            lock (Gate)
            {
                if (registered)
                    return;
                registered = true;
                AppDomain.CurrentDomain.ResourceResolve += OnResourceResolve;
            }
        }

        private static Assembly OnResourceResolve(object sender, ResolveEventArgs args)
        {
            string name = args.Name;
            if (name == null)
                return null;
            bool known = Names.Contains(name);
            StandInTrace.Write("resource requested: " + name + (known ? " (served)" : " (unknown)"));
            return known ? typeof(EntityResources).Assembly : null;
        }
    }
}
