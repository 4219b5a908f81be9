/*
 * Marks properties whose changes AllariaRecord does not count as modifications.
 */
using System;

namespace MinoLin
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class AllariaIgnore
            : Attribute
    {
        public AllariaIgnore()
        {
        }
    }
}
