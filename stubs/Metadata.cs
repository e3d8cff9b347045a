// Stand-in for the Windows Runtime metadata attributes (Windows.Foundation.Metadata) that src/
// puts on its classes. They carry no behaviour on .NET.
using System;

namespace Windows.Foundation.Metadata
{
    /// <summary>
    /// Each enum keeps a single member, where the Windows Runtime enums have several; the one kept
    /// has the same number.
    /// </summary>
    public enum MarshalingType { Agile = 2 }

    public enum ThreadingModel { Both = 3 }

    [AttributeUsage(AttributeTargets.All)]
    public sealed class VersionAttribute : Attribute
    {
        public VersionAttribute(uint version) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class MarshalingBehaviorAttribute : Attribute
    {
        public MarshalingBehaviorAttribute(MarshalingType behavior) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ThreadingAttribute : Attribute
    {
        public ThreadingAttribute(ThreadingModel model) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ActivatableAttribute : Attribute
    {
        public ActivatableAttribute(uint version) { }
        public ActivatableAttribute(Type type, uint version) { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class DefaultOverloadAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class OverloadAttribute : Attribute
    {
        public OverloadAttribute(string method) { }
    }
}
