using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace PriroTia.Common
{
    /// <summary>
    /// Reflection helpers for type relationships, conversions, construction and static invocation,
    /// written as extension methods on Type.
    /// </summary>
    public static class TypeEx
    {
        /// <summary>
        /// A ConcurrentDictionary shared by every caller and thread, keyed by the checked type and
        /// holding its GetInterfaces result.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, Type[]> INTERFACE_CACHE = new ConcurrentDictionary<Type, Type[]>();
        /// <summary>
        /// Keyed by type, method name and argument types, so each overload of a static method has
        /// its own cached entry.
        /// </summary>
        private static readonly ConcurrentDictionary<(Type, string, string), MethodInfo> _invokeMethodCache = new ConcurrentDictionary<(Type, string, string), MethodInfo>();

        public static bool IsAssignableTo(this Type sourceType, Type targetType)
        {
            if (targetType is null)
                throw new ArgumentNullException(nameof(targetType));

            return targetType.IsAssignableFrom(sourceType);
        }

        /// <summary>
        /// For an open generic such as IEnumerable&lt;&gt;, matching is by generic definition; any
        /// other interface type needs an exact match in the interface list.
        /// </summary>
        public static bool ImplementsInterface(this Type toCheck, Type interfaceType)
        {
            if (toCheck is null)
                throw new ArgumentNullException(nameof(toCheck));
            if (interfaceType is null)
                throw new ArgumentNullException(nameof(interfaceType));

            // The first check of a type fills the cache, and every later check reuses that
            // interface array.
            if (!INTERFACE_CACHE.TryGetValue(toCheck, out Type[] interfaces))
            {
                interfaces = toCheck.GetInterfaces();
                INTERFACE_CACHE[toCheck] = interfaces;
            }

            if (IsOpenGeneric(interfaceType))
            {
                foreach (Type t in interfaces)
                    if (InheritsOpenGeneric(t, interfaceType))
                        return true;

                return false;
            }
            else
                return interfaces.Contains(interfaceType);
        }

        /// <summary>
        /// True only for a generic type definition itself, such as List&lt;&gt;, and false for a
        /// constructed type like List&lt;int&gt;.
        /// </summary>
        public static bool IsOpenGeneric(this Type toCheck) =>
            toCheck.IsGenericType && (toCheck.GetGenericTypeDefinition() == toCheck);

        /// <summary>
        /// Walks from the type up through each base type and stops at the first interface or class
        /// whose generic definition equals the given one. It returns false once a type with no base
        /// type is reached.
        /// </summary>
        public static bool InheritsOpenGeneric(this Type toCheck, Type generic)
        {
            while (true)
            {
                Type[] interfaces = toCheck.GetInterfaces();
                foreach (var interfaceType in interfaces)
                    if (interfaceType.IsGenericType && (interfaceType.GetGenericTypeDefinition() == generic))
                        return true;

                if (toCheck.IsGenericType && (toCheck.GetGenericTypeDefinition() == generic))
                    return true;

                var baseType = toCheck.BaseType;
                if (baseType == null)
                    return false;

                toCheck = baseType;
            }
        }

        /// <summary>
        /// Performs the same search as InheritsOpenGeneric, but climbs the base types by recursion
        /// instead of a loop.
        /// </summary>
        public static bool IsAssignableToGenericType(this Type givenType, Type genericType)
        {
            Type[] interfaceTypes = givenType.GetInterfaces();

            foreach (var it in interfaceTypes)
                if (it.IsGenericType && (it.GetGenericTypeDefinition() == genericType))
                    return true;

            if (givenType.IsGenericType && (givenType.GetGenericTypeDefinition() == genericType))
                return true;

            Type baseType = givenType.BaseType;
            if (baseType == null)
                return false;

            return IsAssignableToGenericType(baseType, genericType);
        }

        public static bool IsAssignableToWithConversion(this Type fromType, Type toType)
            => fromType.IsAssignableTo(toType) || HasConversionOperatorTo(fromType, toType);

        /// <summary>
        /// Searches both types, because a user-defined conversion may be declared on either the
        /// source or the target. The return type and the single parameter type must match exactly,
        /// so conversions declared on base types are not found.
        /// </summary>
        public static bool HasConversionOperatorTo(this Type fromType, Type toType)
            => fromType.GetMethods(BindingFlags.Public | BindingFlags.Static)
                       .Where(m => m.Name is "op_Implicit" or "op_Explicit" && m.ReturnType == toType)
                       .Any(m => m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == fromType)
            ||
               toType.GetMethods(BindingFlags.Public | BindingFlags.Static)
                     .Where(m => m.Name is "op_Implicit" or "op_Explicit" && m.ReturnType == toType)
                     .Any(m => m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == fromType);

        /// <summary>
        /// This method allows support for most "special" types, because instantiation with <see cref="FormatterServices"/>
        /// and using the type's constructor guarantees all static code is run.
        /// 
        /// For types that have no static fields, (including all PriroTia gameplugins / toolkits currently in use),
        /// This method is essentially equivalent to using <c>Activator.CreateInstance</c>.
        /// </summary>
        public static T Preconstruct<T>(Action<T> preconstructor, params object[] constructorParameters)
        {
            // The object is allocated without running any constructor, which lets the
            // preconstructor set fields before the real constructor runs on that same instance.
            T result = (T)FormatterServices.GetUninitializedObject(typeof(T));

            // Non-public constructors are included, so a private constructor can be chosen as
            // well.
            ConstructorInfo constructor = GetConstructor(result.GetType(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, constructorParameters);
            if (constructor is null)
                throw new MissingMethodException("A constructor that matched the supplied parameters was not found.");

            // Anything the preconstructor assigns can be overwritten by the constructor that runs
            // after it.
            preconstructor(result);
            constructor.Invoke(result, constructorParameters);

            return result;
        }

        public static ConstructorInfo GetConstructor(this Type type, object[] parameters)
            => type.GetConstructor(BindingFlags.Public | BindingFlags.Instance, parameters);

        /// <summary>
        /// Returns the first constructor, in reflection order, whose parameter count and runtime
        /// argument types fit. When several fit, that order decides which one is chosen.
        /// </summary>
        public static ConstructorInfo GetConstructor(this Type type, BindingFlags bindingAttr, object[] parameters)
        {
            foreach (ConstructorInfo constructor in type.GetConstructors(bindingAttr))
            {
                ParameterInfo[] ps = constructor.GetParameters();
                if (ps.Length != parameters.Length)
                    continue;

                bool matches = true;
                for (int c = 0; c < ps.Length; c++)
                {
                    Type pt = ps[c].ParameterType;
                    object p = parameters[c];

                    // A null argument matches only a reference type or a Nullable<T> parameter.
                    if (p is null)
                    {
                        if (pt.IsValueType && (Nullable.GetUnderlyingType(pt) is null))
                        {
                            matches = false;
                            break;
                        }
                    }
                    else if (!pt.IsInstanceOfType(p))
                    {
                        matches = false;
                        break;
                    }
                }

                if (matches)
                    return constructor;
            }

            // Callers get null rather than an exception when nothing matches.
            return null /* no constructor found */;
        }

        /// <summary>
        /// Returns the C# declaration string of primitive types and <see cref="string"/>s. All other types return <see cref="Type.Name"/>.
        /// </summary>
        public static string GetSimpleName(this Type type)
        {
            if (type == typeof(int))
                return "int";
            else if (type == typeof(short))
                return "short";
            else if (type == typeof(byte))
                return "byte";
            else if (type == typeof(bool))
                return "bool";
            else if (type == typeof(long))
                return "long";
            else if (type == typeof(float))
                return "float";
            else if (type == typeof(double))
                return "double";
            else if (type == typeof(decimal))
                return "decimal";
            else if (type == typeof(string))
                return "string";
            else if (type.IsGenericType)
                // basic support for generic types, still can't handle tuples or multidimensional arrays;
                // a type nested in a generic class has no backtick in its name
                return type.Name.Split('`')[0];
            else
                return type.Name;
        }

        /// <summary>
        /// Returns whether the underlying type can be any numeric type.
        /// </summary>
        public static bool IsNumeric(this Type type)
        {
            return Type.GetTypeCode(type) switch
            {
                TypeCode.Byte or
                TypeCode.SByte or
                TypeCode.UInt16 or
                TypeCode.Int16 or
                TypeCode.UInt32 or
                TypeCode.Int32 or
                TypeCode.UInt64 or
                TypeCode.Int64 or
                TypeCode.Decimal or
                TypeCode.Single or
                TypeCode.Double => true,
                _ => false,
            };
        }

        /// <summary>
        /// Returns whether the underlying type can be any integral type.
        /// </summary>
        public static bool IsIntegral(this Type type)
        {
            return Type.GetTypeCode(type) switch
            {
                TypeCode.Byte or
                TypeCode.SByte or
                TypeCode.UInt16 or
                TypeCode.Int16 or
                TypeCode.UInt32 or
                TypeCode.Int32 or
                TypeCode.UInt64 or
                TypeCode.Int64 => true,
                _ => false,
            };
        }

        /// <summary>
        /// Returns whether the underlying type can be any signed integral type.
        /// </summary>
        public static bool IsSignedIntegral(this Type type)
        {
            return Type.GetTypeCode(type) switch
            {
                TypeCode.SByte or
                TypeCode.Int16 or
                TypeCode.Int32 or
                TypeCode.Int64 => true,
                _ => false,
            };
        }

        /// <summary>
        /// Returns whether the underlying type can be any unsigned integral type.
        /// </summary>
        public static bool IsUnsignedIntegral(this Type type)
        {
            return Type.GetTypeCode(type) switch
            {
                TypeCode.Byte or
                TypeCode.UInt16 or
                TypeCode.UInt32 or
                TypeCode.UInt64 => true,
                _ => false,
            };
        }

        /// <summary>
        /// Returns whether the underlying type can be any floating point type.
        /// </summary>
        public static bool IsFloatingPoint(this Type type)
        {
            return Type.GetTypeCode(type) switch
            {
                TypeCode.Single or
                TypeCode.Double or
                TypeCode.Decimal => true,
                _ => false,
            };
        }

        /// <summary>
        /// Returns whether the type is a reference type, <see cref="Nullable&lt;T&gt;"/>, or similarly nullable.
        /// </summary>
        public static bool IsNullable(this Type type)
        {
            // Any reference type counts as nullable here, regardless of nullable annotations.
            if (!type.IsValueType) // ref type
                return true;
            if (Nullable.GetUnderlyingType(type) is not null)
                return true;

            return false;
        }

        /// <summary>
        /// Return an attribute of type <typeparamref name="T"/> (if present), or <see langword="null"/> otherwise.
        /// </summary>
        /// <typeparam name="T">The attribute type to search for.</typeparam>
        public static T GetCustomAttribute<T>(this Type type)
            where T : Attribute
            => (T)type.GetCustomAttribute(typeof(T));

        /// <summary>
        /// Gets all methods of <paramref name="type"/> of which that have an attribute of type <typeparamref name="T"/>.
        /// </summary>
        /// <typeparam name="T">The attribute type to search for.</typeparam>
        public static IEnumerable<MethodInfo> GetMethodsWithAttribute<T>(this Type type)
            where T : Attribute
            => type.GetMethods().Where(t => t.GetCustomAttribute<T>() is not null);

        /// <summary>
        /// The first result is cached, including a null result for a missing method, so a method
        /// added after the first lookup is never found.
        /// </summary>
        private static MethodInfo GetCachedStaticMethod(Type type, string methodName, params Type[] parameterTypes)
        {
            // The overload that fits the argument types wins; a method that is not overloaded is
            // also found by name alone, such as for a null argument.
            const BindingFlags FLAGS = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
            return _invokeMethodCache.GetOrAdd((type, methodName, string.Join<Type>(",", parameterTypes)), _ => type.GetMethod(methodName, FLAGS, null, parameterTypes, null) ?? type.GetMethod(methodName, FLAGS));
        }

        public static object InvokeStaticMethod(this Type type, string methodName, params object[] parameters)
        {
            var method = GetCachedStaticMethod(type, methodName, Array.ConvertAll(parameters, p => p?.GetType() ?? typeof(object)));
            if (method is null)
                throw new MissingMethodException(type.FullName, methodName);

            // A null target is passed because the method is static.
            return method.Invoke(null, parameters);
        }

        public static TResult InvokeStaticMethod<TResult>(this Type type, string methodName)
        {
            var method = GetCachedStaticMethod(type, methodName);
            if (method is null)
                throw new MissingMethodException(type.FullName, methodName);

            return (TResult)method.Invoke(null, Array.Empty<object>());
        }

        public static TResult InvokeStaticMethod<T1, TResult>(this Type type, string methodName, T1 arg1)
        {
            var method = GetCachedStaticMethod(type, methodName, typeof(T1));
            if (method is null)
                throw new MissingMethodException(type.FullName, methodName);

            return (TResult)method.Invoke(null, new object[] { arg1 });
        }

        /// <remarks>
        /// If you're using this to determine the behavior of <see cref="EffectTempFlag"/>, note that enums are always value types.
        /// </remarks>
        public static bool IsReferenceOrContainsReferences(this Type type)
        {
            // Value types are checked by recursing into their instance fields. One field that is a
            // reference, or that contains one at any depth, makes the whole type count.
            if (!type.IsValueType)
                return true;

            // at this point type is a value type
            // enums and primitives are always not a reference or container
            if (type.IsPrimitive || type.IsEnum)
                return false;

            foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                if (IsReferenceOrContainsReferences(field.FieldType))
                    return true;

            return false;
        }

        /// <summary>
        /// Scans every type in every loaded assembly and returns the first match by short or full
        /// name. Of an assembly whose types cannot all be loaded, the loaded ones are scanned.
        /// </summary>
        public static bool TryFindByName(string typeName, [MaybeNullWhen(false)] out Type type)
        {
            // Support generic type names like List<int> by normalizing to the CLR
            // name form List`1 (without namespace/generic args) for comparison.
            string? normalizedFull = null;
            string? normalizedShort = null;

            int genericStart = typeName.LastIndexOf('<');
            if (genericStart >= 0 && typeName.EndsWith('>'))
            {
                string full = typeName[..genericStart];
                string argsList = typeName[(genericStart + 1)..^1];
                // The arity is the number of top-level commas plus one, and "<>" counts as one
                // argument. Nested arguments break this count: for "Dictionary<string, List<int>>"
                // the last '<' is taken, which leaves "Dictionary<string, List" with arity 1.
                int arity = argsList.Trim().Length == 0
                    ? 1
                    : argsList.Count(c => c == ',') + 1;

                normalizedFull = $"{full}`{arity}";

                int lastDot = full.LastIndexOf('.');
                string shortName = lastDot >= 0 ? full[(lastDot + 1)..] : full;
                normalizedShort = $"{shortName}`{arity}";
            }

            type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(LoadableTypes).FirstOrDefault(t => t.Name == typeName || t.FullName == typeName
                                                                                                             || (normalizedShort is not null && t.Name == normalizedShort)
                                                                                                             || (normalizedFull is not null && t.FullName == normalizedFull));
            return type is not null;
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t is not null); }
        }
    }
}
