/*
 * Declares an internal attribute that holds an integer priority and may appear once on a
 * constructor, method or property, without inheritance. The code here only stores the value.
 */
using System;

namespace PriroTia.Common
{
#pragma warning disable CA1813 // Avoid unsealed attributes
    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method | AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    internal class OverloadResolutionPriorityAttribute : Attribute
    {
        public OverloadResolutionPriorityAttribute(int priority)
        {
            Priority = priority;
        }

        /// <summary>
        /// Read-only; set once by the constructor.
        /// </summary>
        public int Priority { get; }
    }
#pragma warning restore CA1813 // Avoid unsealed attributes
}
