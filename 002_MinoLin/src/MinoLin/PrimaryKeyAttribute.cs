/*
 * Property marker flagging a primary key. PrimaryKey is always true, because only the constructor
 * sets it.
 */
using System;

namespace MinoLin
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PrimaryKeyAttribute
        : Attribute
    {
        public bool PrimaryKey { get; private set; }
        public PrimaryKeyAttribute()
        {
            PrimaryKey = true;
        }
    }
}
