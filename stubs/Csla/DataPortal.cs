// Stand-in for CSLA .NET, written from the callers in src/.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Csla
{
    /// <summary>
    /// Creates business objects through their non-public parameterless constructor and calls their
    /// DataPortal_XYZ / Child_XYZ methods in-process.
    /// </summary>
    public static class DataPortal
    {
        public static T Fetch<T>() => FetchCore<T>(new object[0]);

        public static T Fetch<T>(object criteria) => FetchCore<T>(new[] { criteria });

        private static T FetchCore<T>(object[] args)
        {
            T obj = NewObject<T>();
            MethodCaller.Call(obj, "DataPortal_Fetch", args, true);
            (obj as IEditableObjectState)?.MarkOld();
            return obj;
        }

        /// <summary>Calls DataPortal_Create when the type has one; the object is new either way.</summary>
        public static T Create<T>()
        {
            T obj = NewObject<T>();
            var state = obj as IEditableObjectState;
            state?.MarkNew();
            if (!MethodCaller.Call(obj, "DataPortal_Create", new object[0], false))
                state?.CheckRules();
            return obj;
        }

        /// <summary>Runs the command's DataPortal_Execute and returns the command.</summary>
        public static T Execute<T>(T obj)
        {
            MethodCaller.Call(obj, "DataPortal_Execute", new object[0], true);
            return obj;
        }

        public static T FetchChild<T>(params object[] parameters)
        {
            T obj = NewObject<T>();
            var state = obj as IEditableObjectState;
            state?.MarkAsChild();
            MethodCaller.Call(obj, "Child_Fetch", parameters ?? new object[] { null }, true);
            state?.MarkOld();
            return obj;
        }

        public static T CreateChild<T>(params object[] parameters)
        {
            T obj = NewObject<T>();
            var state = obj as IEditableObjectState;
            state?.MarkAsChild();
            state?.MarkNew();
            MethodCaller.Call(obj, "Child_Create", parameters ?? new object[] { null }, false);
            return obj;
        }

        private static T NewObject<T>()
        {
            try
            {
                return (T)Activator.CreateInstance(typeof(T), true);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }

    /// <summary>Finds and calls an instance method by name and by the runtime types of the arguments.</summary>
    internal static class MethodCaller
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>
        /// Looks from the object's own type up its base types for the first level declaring a method
        /// <paramref name="name"/> whose parameters accept <paramref name="args"/> (null fits any reference or
        /// nullable parameter; exact types win over assignable ones). Returns false when there is none and it
        /// is not required; the original exception of the called method is rethrown as is.
        /// </summary>
        internal static bool Call(object target, string name, object[] args, bool required)
        {
            MethodInfo best = null;
            for (Type type = target.GetType(); type != null && best == null; type = type.BaseType)
            {
                int bestScore = -1;
                foreach (MethodInfo method in type.GetMethods(Flags).Where(m => m.Name == name))
                {
                    int score = Score(method.GetParameters(), args);
                    if (score > bestScore)
                    {
                        best = method;
                        bestScore = score;
                    }
                }
            }
            if (best == null)
            {
                if (!required)
                    return false;
                throw new MissingMethodException(string.Format("{0} has no method {1}({2}).", target.GetType().FullName, name,
                    string.Join(", ", args.Select(a => a == null ? "null" : a.GetType().FullName))));
            }
            try
            {
                best.Invoke(target, args);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
            return true;
        }

        private static int Score(ParameterInfo[] parameters, object[] args)
        {
            if (parameters.Length != args.Length)
                return -1;
            int score = 0;
            for (int i = 0; i < args.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                Type underlying = Nullable.GetUnderlyingType(type) ?? type;
                if (args[i] == null)
                {
                    if (type.IsValueType && underlying == type)
                        return -1;
                }
                else if (underlying == args[i].GetType())
                    score += 2;
                else if (underlying.IsInstanceOfType(args[i]))
                    score += 1;
                else
                    return -1;
            }
            return score;
        }
    }
}
