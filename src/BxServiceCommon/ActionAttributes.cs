using System;

namespace BxServiceCommon
{
    /// <summary>The action only reads: it does not wait in the database's pool.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class BXReadOnlyActionAttribute : Attribute
    {
    }

    /// <summary>The action writes: it waits in the database's pool.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class BXReadWriteActionAttribute : Attribute
    {
    }

    /// <summary>A long action; Duration (seconds) is its kill time, 0 for KILLLONGTIME.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class BXLongActionAttribute : Attribute
    {
        public int Duration { get; set; }
    }
}
