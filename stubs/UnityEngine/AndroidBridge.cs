// Stand-in for the engine's Java bridge: a Java class name resolves to the C# stand-in of the same full name
// in this assembly ($ for a nested class), and calls go to it by reflection.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public delegate void AndroidJavaRunnable();

    public class AndroidJavaObject : IDisposable
    {
        private readonly object _obj;
        private readonly Type _type;

        public AndroidJavaObject(string className, params object[] args)
        {
            _type = FindClass(className);
            _obj = Invoke(_type.GetConstructors(), null, Unwrap(args), className);
        }

        internal AndroidJavaObject(Type type, object obj)
        {
            _obj = obj;
            _type = type;
        }

        internal static Type FindClass(string className)
        {
            // A missing class throws TypeLoadException in this stub, whereas Unity throws
            // AndroidJavaException carrying java.lang.ClassNotFoundException.
            return typeof(AndroidJavaObject).Assembly.GetType(className.Replace('$', '+'))
                ?? throw new TypeLoadException("java.lang.ClassNotFoundException: " + className);
        }

        public void Call(string methodName, params object[] args) => Run(_obj, methodName, args);
        public T Call<T>(string methodName, params object[] args) => Return<T>(Run(_obj, methodName, args));
        public void CallStatic(string methodName, params object[] args) => Run(null, methodName, args);
        public T CallStatic<T>(string methodName, params object[] args) => Return<T>(Run(null, methodName, args));

        public T GetStatic<T>(string fieldName)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase | BindingFlags.FlattenHierarchy;
            var f = _type.GetField(fieldName, flags);
            // This stub also falls back to a static property and ignores case, unlike Unity, which
            // reads only a Java static field by its exact name.
            var p = f == null ? _type.GetProperty(fieldName, flags) ?? throw new MissingFieldException(_type.FullName, fieldName) : null;
            return Return<T>(f != null ? f.GetValue(null) : p.GetValue(null));
        }

        /// <summary>
        /// Dispose releases nothing in this stub, whereas Unity frees the Java reference the object
        /// holds.
        /// </summary>
        public void Dispose()
        {
        }

        private object Run(object target, string name, object[] args)
        {
            var flags = BindingFlags.Public | (target == null ? BindingFlags.Static | BindingFlags.FlattenHierarchy : BindingFlags.Instance);
            // Method names match regardless of case here, unlike Java calls through Unity, which
            // need the exact name.
            var methods = _type.GetMethods(flags).Where(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));
            return Invoke(methods, target, Unwrap(args), name);
        }

        // A lone null passed for params arrives as a null array: it stands for one null argument.
        private static object[] Unwrap(object[] args)
        {
            return args == null ? new object[1] : Array.ConvertAll(args, a => a is AndroidJavaObject j ? j._obj : a);
        }

        internal static T Return<T>(object r)
        {
            if (typeof(T) == typeof(AndroidJavaObject))
            {
                return (T)(object)(r == null ? null : r as AndroidJavaObject ?? new AndroidJavaObject(r.GetType(), r));
            }
            return r == null ? default(T) : r is T t ? t : (T)Convert.ChangeType(r, typeof(T));
        }

        // Picks the candidate whose parameters take the args, preferring exact type matches (first wins a tie).
        internal static object Invoke(IEnumerable<MethodBase> candidates, object target, object[] args, string name)
        {
            MethodBase best = null;
            int bestScore = -1;
            foreach (var m in candidates)
            {
                int score = Score(m.GetParameters(), args);
                if (score > bestScore)
                {
                    best = m;
                    bestScore = score;
                }
            }
            if (best == null)
            {
                // A missing method throws MissingMethodException in this stub, whereas Unity
                // throws AndroidJavaException.
                throw new MissingMethodException("java.lang.NoSuchMethodError: " + name + " with " + args.Length + " argument(s)");
            }
            var ps = best.GetParameters();
            var converted = new object[args.Length];
            for (int i = 0; i < args.Length; i++)
            {
                Type p = ps[i].ParameterType;
                object a = args[i];
                converted[i] = a == null || p.IsInstanceOfType(a) ? a
                    : p == typeof(AndroidJavaObject) ? new AndroidJavaObject(a.GetType(), a)
                    : Convert.ChangeType(a, p);
            }
            try
            {
                return best is ConstructorInfo c ? c.Invoke(converted) : best.Invoke(target, converted);
            }
            catch (TargetInvocationException e)
            {
                // An exception from the called method surfaces as itself here, while Unity reports
                // Java exceptions as AndroidJavaException.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        private static int Score(ParameterInfo[] ps, object[] args)
        {
            if (ps.Length != args.Length)
            {
                return -1;
            }
            int score = 0;
            for (int i = 0; i < args.Length; i++)
            {
                Type p = ps[i].ParameterType;
                object a = args[i];
                if (a == null)
                {
                    if (p.IsValueType)
                    {
                        return -1;
                    }
                }
                else if (p.IsInstanceOfType(a))
                {
                    score += 2;
                }
                else if (p == typeof(AndroidJavaObject) || p.IsPrimitive && a.GetType().IsPrimitive && p != typeof(bool) && !(a is bool))
                {
                    score += 1;
                }
                else
                {
                    return -1;
                }
            }
            return score;
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(FindClass(className), null)
        {
        }
    }

    public class AndroidJavaProxy
    {
        public readonly string javaInterfaceName;

        public AndroidJavaProxy(string javaInterface)
        {
            javaInterfaceName = javaInterface;
        }

        public virtual object Invoke(string methodName, object[] args)
        {
            var methods = GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => string.Equals(m.Name, methodName, StringComparison.OrdinalIgnoreCase));
            return AndroidJavaObject.Invoke(methods, this, args ?? new object[0], methodName);
        }
    }
}
