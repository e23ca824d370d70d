// Stand-in for Il2CppInterop: managed wrappers with a native pointer, and delegate conversion.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long lastPointer;

        // Each object gets its own non-zero address, as a native object would have.
        public IntPtr Pointer { get; } = (IntPtr)Interlocked.Increment(ref lastPointer);
        public bool WasCollected { get; internal set; }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        public static T ConvertDelegate<T>(Delegate @delegate) where T : Delegate =>
            (T)Delegate.CreateDelegate(typeof(T), @delegate.Target, @delegate.Method);
    }
}
