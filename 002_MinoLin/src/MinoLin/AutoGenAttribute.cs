/*
 * Property marker whose AutoGen value is always true, because only the parameterless constructor
 * sets it.
 */
using System;

namespace MinoLin
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class AutoGenAttribute
            : Attribute
    {
        public bool AutoGen { get; private set; }
        public AutoGenAttribute()
        {
            AutoGen = true;
        }
    }
}
