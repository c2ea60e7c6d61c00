/*
 * Reflection helpers: size values with Marshal.SizeOf, convert through user-defined conversion
 * operators, copy same-named properties between instances, and read or write fields and properties
 * by name. Name lookups go through two static concurrent caches keyed by runtime type, then member
 * name. SetPropertyValue falls back to SetFieldValue when a property has no usable setter.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace PriroTia.Common
{
    public static class ObjectEx
    {
        /// <summary>
        /// FlattenHierarchy only adds inherited public and protected statics, so private base-class
        /// fields still need the explicit BaseType walk in GetField.
        /// </summary>
        private const BindingFlags BINDING_FLAGS = BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy;

        /// <summary>
        /// Returns 0 for null, and enums are sized by their underlying integral type. Arrays are
        /// sized as element size times Length, so an int[4] gives 4 * 4 = 16, and checked turns an
        /// overflow of that product into OverflowException.
        /// </summary>
        public static int GetUnmanagedSize(this object? value)
        {
            if (value == null) return 0;
            Type type = value.GetType();
            Type? underlyingType = Nullable.GetUnderlyingType(type);
            if (underlyingType != null) type = underlyingType;
            if (type.IsEnum) type = Enum.GetUnderlyingType(type);
            if (type.IsArray)
            {
                type = type.GetElementType()!;
                if (type.IsEnum) type = Enum.GetUnderlyingType(type);
                return checked(Marshal.SizeOf(type) * ((Array)value).Length);
            }
            return Marshal.SizeOf(type);
        }

        #region Casting

        /// <summary>
        /// An already assignable value is returned as is. Otherwise the first public static
        /// op_Implicit or op_Explicit on either type that takes exactly the source runtime type and
        /// returns exactly toType is invoked. Base types, interfaces and chained conversions are
        /// not matched, so with no exact operator the result is InvalidCastException.
        /// </summary>
        [return: NotNullIfNotNull("value")]
        public static object? CastTo(this object? value, Type toType)
        {
            Type? fromType = value?.GetType();
            if (fromType == null) return null;
            if (fromType.IsAssignableTo(toType)) return value;

            IEnumerable<MethodInfo> possibleConversions = fromType.GetMethods(BindingFlags.Public | BindingFlags.Static).Concat(toType.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .Where(m =>
                    m.Name switch { "op_Implicit" or "op_Explicit" => true, _ => false } &&
                    m.ReturnType == toType
                )
                .Where(m =>
                    m.GetParameters().Length == 1 &&
                    m.GetParameters()[0].ParameterType == fromType
                );

            MethodInfo? conversion = possibleConversions.FirstOrDefault();
            if (conversion == null) throw new InvalidCastException();

            return conversion.Invoke(null, new object[] { value! });
        }

        /// <summary>
        /// The is-pattern test runs first, so reference conversions, boxing and unboxing succeed
        /// without reflection, and null gives default(TTo).
        /// </summary>
        [return: NotNullIfNotNull("value")]
        public static TTo? CastTo<TTo>(this object? value)
        {
            if (value == null) return default;
            if (value is TTo tVal) return tVal;
            Type? fromType = value?.GetType();
            if (fromType == null) return default;
            Type toType = typeof(TTo);

            IEnumerable<MethodInfo> possibleConversions = fromType.GetMethods(BindingFlags.Public | BindingFlags.Static).Concat(toType.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .Where(m =>
                    m.Name switch { "op_Implicit" or "op_Explicit" => true, _ => false } &&
                    m.ReturnType == toType
                )
                .Where(m =>
                    m.GetParameters().Length == 1 &&
                    m.GetParameters()[0].ParameterType == fromType
                );

            MethodInfo? conversion = possibleConversions.FirstOrDefault();
            if (conversion == null) throw new InvalidCastException();

            return (TTo?)conversion.Invoke(null, new object[] { value! });
        }

        #endregion

        #region Field Copy/Modify

        /// <summary>
        /// The copy is zeroed and built without a constructor, so only state reachable through
        /// matching properties is carried over.
        /// </summary>
        public static T FieldCopy<T>(this ref T parent)
            where T : struct
        {
            T instance = (T)RuntimeHelpers.GetUninitializedObject(typeof(T));
            parent.FieldCopy(ref instance);
            return instance;
        }

        public static T FieldCopy<T>(this T parent)
            where T : class
        {
            T instance = (T)RuntimeHelpers.GetUninitializedObject(typeof(T));
            parent.FieldCopy(instance);
            return instance;
        }

        /// <summary>
        /// TChild is built with its parameterless constructor, so state it sets survives for
        /// properties the parent lacks.
        /// </summary>
        public static TChild FieldCopy<TParent, TChild>(this TParent parent)
            where TParent : class
            where TChild : TParent, new()
        {
            TChild child = new TChild();
            parent.FieldCopy(child);
            return child;
        }

        /// <summary>
        /// Each parent property is copied into the first child property with the same name and
        /// exact type, and unmatched ones are skipped.
        /// </summary>
        public static void FieldCopy<TParent, TChild>(this ref TParent parent, ref TChild child)
            where TParent : struct
            where TChild : struct
        {
            PropertyInfo[] props = parent.GetType().GetProperties();
            PropertyInfo[] childProps = child.GetType().GetProperties();
            // Boxing once makes every SetValue hit the same box, and the final unbox writes it
            // back through ref child. Setting on the struct itself would box a fresh copy per call
            // and lose each write.
            object boxedChild = child;
            foreach (PropertyInfo prop in props)
            {
                foreach (PropertyInfo childProp in childProps)
                {
                    if (prop.Name == childProp.Name && prop.PropertyType == childProp.PropertyType)
                    {
                        childProp.SetValue(boxedChild, prop.GetValue(parent));
                        break;
                    }
                }
            }
            child = (TChild)boxedChild;
        }

        /// <summary>
        /// SetValue throws ArgumentException for a matching child property that has no setter.
        /// </summary>
        public static void FieldCopy<TParent, TChild>(this TParent parent, TChild child)
            where TParent : class
            where TChild : TParent
        {
            PropertyInfo[] props = parent.GetType().GetProperties();
            PropertyInfo[] childProps = child.GetType().GetProperties();
            foreach (PropertyInfo prop in props)
            {
                foreach (PropertyInfo childProp in childProps)
                {
                    if (prop.Name == childProp.Name && prop.PropertyType == childProp.PropertyType)
                    {
                        childProp.SetValue(child, prop.GetValue(parent));
                        break;
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Enum members are public static fields, so an unknown or differently cased name yields a
        /// null field and returns false.
        /// </summary>
        public static bool IsObsolete<T>(string name) where T : Enum
        {
            FieldInfo? field = typeof(T).GetField(name);
            ObsoleteAttribute[]? attributes = (ObsoleteAttribute[]?)field?.GetCustomAttributes(typeof(ObsoleteAttribute), false);
            return attributes != null && attributes.Length > 0;
        }

        #region Reflection Getters and Setters

        public class FieldNotFoundException : Exception
        {
            public Type Type { get; }
            public string FieldName { get; }

            public FieldNotFoundException(Type type, string fieldName)
                : base($"Cannot find field {fieldName} in type {type.FullName}.")
            {
                this.Type = type;
                this.FieldName = fieldName;
            }
        }

        /// <summary>
        /// Outer key is the runtime type, inner key the field name. Null results are cached too, so
        /// a missing name is searched once per type.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, ConcurrentDictionary<string, FieldInfo>> _classFields = new ConcurrentDictionary<Type, ConcurrentDictionary<string, FieldInfo>>();

        /// <summary>
        /// On a cache miss it searches from the runtime type up through BaseType, so a private
        /// base-class field is found, and the nearest declaration wins.
        /// </summary>
        public static FieldInfo? GetField(this object obj, string fieldName)
        {
            if (obj == null) throw new NullReferenceException();
            Type? objType = obj.GetType();
            ConcurrentDictionary<string, FieldInfo> classFields = _classFields.GetOrAdd(objType, _ => new ConcurrentDictionary<string, FieldInfo>());
            return classFields.GetOrAdd(fieldName, fieldName =>
            {
                FieldInfo? field = null;
                while (objType != null && field == null)
                {
                    field = objType.GetField(fieldName, BINDING_FLAGS);
                    objType = objType.BaseType;
                }
                return field;
            });
        }

        public static object? GetFieldValue(this object obj, string fieldName)
        {
            FieldInfo? field = obj.GetField(fieldName);
            if (field == null) throw new FieldNotFoundException(obj.GetType(), fieldName);
            return field.GetValue(obj);
        }

        public static void SetFieldValue(this object obj, string fieldName, object? value)
        {
            FieldInfo? field = obj.GetField(fieldName);
            if (field == null) throw new FieldNotFoundException(obj.GetType(), fieldName);
            field.SetValue(obj, value);
        }

        public class PropertyNotFoundException : Exception
        {
            public Type Type { get; }
            public string PropertyName { get; }

            public PropertyNotFoundException(Type type, string propertyName)
                : base($"Cannot find property {propertyName} in type {type.FullName}.")
            {
                this.Type = type;
                this.PropertyName = propertyName;
            }
        }

        private static readonly ConcurrentDictionary<Type, ConcurrentDictionary<string, PropertyInfo>> _classProperties = new ConcurrentDictionary<Type, ConcurrentDictionary<string, PropertyInfo>>();

        /// <summary>
        /// There is no base-type walk here, so a private property declared only on a base class is
        /// not found and its null is cached.
        /// </summary>
        public static PropertyInfo? GetProperty(this object obj, string propertyName)
        {
            if (obj == null) throw new NullReferenceException();
            Type? objType = obj.GetType();
            ConcurrentDictionary<string, PropertyInfo> classProps = _classProperties.GetOrAdd(objType, _ => new ConcurrentDictionary<string, PropertyInfo>());
            return classProps.GetOrAdd(propertyName, _ => objType.GetProperty(propertyName, BINDING_FLAGS));
        }

        public static object? GetPropertyValue(this object obj, string propertyName)
        {
            PropertyInfo? prop = obj.GetProperty(propertyName);
            if (prop == null) throw new PropertyNotFoundException(obj.GetType(), propertyName);
            return prop.GetValue(obj);
        }

        /// <summary>
        /// SetValue throws ArgumentException for a missing setter and for a wrongly typed value,
        /// and both fall back to the backing field. For a property Count that field is
        /// &lt;Count&gt;k__BackingField, and if it is missing the result is FieldNotFoundException.
        /// </summary>
        public static void SetPropertyValue(this object obj, string propertyName, object? value)
        {
            PropertyInfo? prop = obj.GetProperty(propertyName);
            if (prop == null) throw new PropertyNotFoundException(obj.GetType(), propertyName);

            try
            {
                prop.SetValue(obj, value); // This will throw an exception if prop is readonly
            }
            catch (ArgumentException)
            {
                obj.SetFieldValue("<" + propertyName + ">k__BackingField", value); // Attempt to edit the hidden, backing value
            }
        }

        public class MethodNotFoundException : Exception
        {
            public Type Type { get; }
            public string MethodName { get; }

            public MethodNotFoundException(Type type, string methodName)
                : base($"Cannot find method {methodName} in type {type.FullName}.")
            {
                this.Type = type;
                this.MethodName = methodName;
            }
        }

        #endregion

        #region Null Coalescing

        /// <summary>
        /// The selector is called only for a non-null value. The struct overload returns
        /// Nullable&lt;T2&gt;.
        /// </summary>
        public static T2? IfNotNull<T1, T2>(this T1? value, Func<T1, T2?> selector)
            where T2: class => value == null ? default(T2?) : selector(value);

        public static T2? IfNotNull<T1, T2>(this T1? value, Func<T1, T2?> selector)
            where T2: struct => value == null ? default(T2?) : selector(value);

        #endregion

        /// <summary>
        /// Lazy, and a null entry gives a null type at the same position.
        /// </summary>
        public static IEnumerable<Type?> GetTypes(this IEnumerable<object?> objects) => objects.Select(obj => obj?.GetType());

        /// <summary>
        /// Eager array version, which a List argument binds to, because IList derives from
        /// IEnumerable.
        /// </summary>
        public static Type?[] GetTypes(this IList<object?> objects)
        {
            Type?[] types = new Type?[objects.Count];
            for (int i = 0; i < objects.Count; ++i)
            {
                object? obj = objects[i];
                types[i] = obj?.GetType();
            }
            return types;
        }
    }
}
