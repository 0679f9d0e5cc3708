/*
 * Defines the exception types of the module runtime, a stack of shutdown handlers run when the app
 * domain unloads or the process exits, a set of assembly attributes, and fixed-size value types
 * for native interop. ModuleLoadExceptionHandlerException extends ModuleLoadException with a
 * second, nested exception that survives serialization and appears in ToString.
 * ModuleUninitializer is a single instance built by its static constructor. Callers push handlers
 * onto it under a shared lock, and its unload callback replays them under the same lock. The
 * structs take their byte size from StructLayout Size rather than from their declared fields.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security;
using System.Runtime.ConstrainedExecution;
using System.Threading;

namespace ModuleRuntime
{
    /// <summary>
    /// Inside ModuleRuntime the bare name Exception resolves to this class, which is why every base
    /// type in the namespace is written as global::System.Exception; this class adds only
    /// forwarding constructors.
    /// </summary>
    [global::System.Serializable]
    class Exception : global::System.Exception
    {
        public Exception(string message)
            : base(message)
        {
        }

        public Exception(string message, global::System.Exception innerException)
            : base(message, innerException)
        {
        }

        protected Exception(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Derives from System.Exception directly, not from the Exception class above, so a catch of
    /// ModuleRuntime.Exception does not catch it.
    /// </summary>
    [global::System.Serializable]
    class ModuleLoadException : global::System.Exception
    {
        /// <summary>
        /// Being const, its text is copied into any assembly that reads it when that assembly is
        /// built.
        /// </summary>
        public const string Nested = "A nested exception occurred after the primary exception that caused the C++ module to fail to load.\n";

        public ModuleLoadException(string message)
            : base(message)
        {
        }

        public ModuleLoadException(string message, global::System.Exception innerException)
            : base(message, innerException)
        {
        }

        protected ModuleLoadException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }

    /// <summary>
    /// Carries a third exception beside the inner one, for a failure raised while a load failure
    /// was being handled, and prints both.
    /// </summary>
    [global::System.Serializable]
    class ModuleLoadExceptionHandlerException : global::ModuleRuntime.ModuleLoadException
    {
        global::System.Exception _nested;
        /// <summary>
        /// Placeholders: {0} type, {1} message, {2} inner exception text, {3} nested exception
        /// text.
        /// </summary>
        const string formatString = "\n{0}: {1}\n--- Start of primary exception ---\n{2}\n--- End of primary exception ---\n\n--- Start of nested exception ---\n{3}\n--- End of nested exception ---\n";

        public ModuleLoadExceptionHandlerException(string message, global::System.Exception innerException, global::System.Exception nestedException)
            : base(message, innerException)
        {
            // A null nestedException is stored as is, and ToString then prints an empty nested
            // section.
            NestedException = nestedException;
        }
        protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // The base constructor restores the standard fields first; this reads back the value
            // GetObjectData stored under the same "NestedException" key, so renaming the key on
            // one side breaks deserialization.
            NestedException = (global::System.Exception)info.GetValue("NestedException", typeof(global::System.Exception));
        }

        public global::System.Exception NestedException
        {
            get
            {
                return _nested;
            }
            set
            {
                _nested = value;
            }
        }

        /// <summary>
        /// Uses formatString instead of base.ToString, so this exception's own stack trace is not
        /// printed; for example, with no inner exception the primary section is empty between its
        /// markers while the nested section holds NestedException.ToString().
        /// </summary>
        public override string ToString()
        {
            string innerText;
            string nestedText;

            if (InnerException != null)
                innerText = InnerException.ToString();
            else
                innerText = String.Empty;

            if (NestedException != null)
                nestedText = NestedException.ToString();
            else
                nestedText = String.Empty;

            return String.Format(formatString, GetType(), Message ?? String.Empty, innerText, nestedText);
        }

        [global::System.Security.SecurityCritical()]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // The base call must come first to store the standard fields; the extra value is typed
            // as System.Exception to match the GetValue call in the serialization constructor.
            base.GetObjectData(info, context);
            info.AddValue("NestedException", NestedException, typeof(global::System.Exception));
        }
    }

    /// <summary>
    /// A stack of EventHandler delegates run at shutdown; the static constructor creates the only
    /// instance and holds it in _ModuleUninitializer.
    /// </summary>
    internal class ModuleUninitializer : global::System.Collections.Stack
    {
        private static readonly object _lock;
        internal static global::ModuleRuntime.ModuleUninitializer _ModuleUninitializer;

        [global::System.Security.SecuritySafeCritical()]
        internal void AddHandler(EventHandler handler)
        {
            // Monitor.Enter sets LockTaken only once the lock is held, so the finally exits only a
            // lock that was really entered, even if Enter is interrupted.
            bool LockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                Monitor.Enter(_lock, ref LockTaken);
                // Prepares the handler ahead of time so that calling it during unload needs no
                // further preparation.
                RuntimeHelpers.PrepareDelegate(handler);
                // Stack enumeration yields newest first, so handlers run in the reverse order of
                // their registration.
                Push(handler);
            }
            finally
            {
                if (LockTaken)
                    Monitor.Exit(_lock);
            }
        }

        [global::System.Security.SecurityCritical()]
        static ModuleUninitializer()
        {
            // _lock is assigned before the instance is built, so it exists before any AddHandler
            // call tries to take it.
            _lock = new object();
            _ModuleUninitializer = new ModuleUninitializer();
        }
        [global::System.Security.SecuritySafeCritical()]
        private ModuleUninitializer()
        {
            // One delegate serves both DomainUnload and ProcessExit, so SingletonDomainUnload runs
            // once for each of these events raised; nothing pops the stack, so a second raise
            // calls every handler again.
            var handler = new EventHandler(SingletonDomainUnload);
            global::System.AppDomain.CurrentDomain.DomainUnload += handler;
            global::System.AppDomain.CurrentDomain.ProcessExit += handler;
        }

        [global::System.Security.SecurityCritical()]
        [PrePrepareMethod()]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            System.Collections.IEnumerator enumerator;
            IDisposable disp;
            bool LockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                // Holding the lock while iterating keeps AddHandler on another thread from
                // changing the stack during enumeration, which would make MoveNext throw.
                Monitor.Enter(_lock, ref LockTaken);
                enumerator = this.GetEnumerator();
                try
                {
                    // A handler that throws ends the loop for all handlers below it; the finally
                    // blocks still dispose the enumerator and release the lock.
                    while (enumerator.MoveNext())
                    {
                        ((EventHandler)enumerator.Current)(source, arguments);
                    }
                }
                finally
                {
                    // The enumerator is disposed only when it implements IDisposable.
                    disp = enumerator as IDisposable;
                    if (disp != null)
                    {
                        disp.Dispose();
                    }
                }
            }
            finally
            {
                if (LockTaken)
                    Monitor.Exit(_lock);
            }
        }
    }

    [global::System.Serializable]
    class OpenMPWithMultipleAppdomainsException : global::System.Exception
    {
        /// <summary>
        /// There is no message constructor, so the message is the base class default.
        /// </summary>
        public OpenMPWithMultipleAppdomainsException()
        {
        }

        protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
namespace vc.cppcli.attributes.o
{
    /// <summary>
    /// May appear several times on an assembly; the constructor ignores its argument, so instances
    /// carry no data.
    /// </summary>
    [global::System.AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    class CppInlineNamespaceAttribute : global::System.Attribute
    {
        public CppInlineNamespaceAttribute(string name)
        {
        }
    }
}
namespace vc.cppcli.attributes.i
{
    /// <summary>
    /// Same shape as the attribute above; the seven classes share one name and differ only by
    /// namespace.
    /// </summary>
    [global::System.AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    class CppInlineNamespaceAttribute : global::System.Attribute
    {
        public CppInlineNamespaceAttribute(string name)
        {
        }
    }
}
namespace vc.cppcli.attributes.k
{
    [global::System.AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    class CppInlineNamespaceAttribute : global::System.Attribute
    {
        public CppInlineNamespaceAttribute(string name)
        {
        }
    }
}
namespace vc.cppcli.attributes.n
{
    [global::System.AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    class CppInlineNamespaceAttribute : global::System.Attribute
    {
        public CppInlineNamespaceAttribute(string name)
        {
        }
    }
}
namespace vc.cppcli.attributes.j
{
    [global::System.AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    class CppInlineNamespaceAttribute : global::System.Attribute
    {
        public CppInlineNamespaceAttribute(string name)
        {
        }
    }
}
namespace vc.cppcli.attributes.l
{
    [global::System.AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    class CppInlineNamespaceAttribute : global::System.Attribute
    {
        public CppInlineNamespaceAttribute(string name)
        {
        }
    }
}
namespace vc.cppcli.attributes.p
{
    [global::System.AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    class CppInlineNamespaceAttribute : global::System.Attribute
    {
        public CppInlineNamespaceAttribute(string name)
        {
        }
    }
}
namespace std
{
    /// <summary>
    /// The field takes 8 bytes, and Size pads the struct to 16.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 16)]
    [NativeCppClass]
    struct exception_ptr
    {
        long __pExPtr;
        public static unsafe void CopyExceptionPtr(exception_ptr* dest, exception_ptr* source)
        {
            // Copying into a null destination is skipped without error.
            if (dest != null)
            {
                Module1.__ExceptionPtrCopy(dest, source);
            }
        }
        public static unsafe void DestroyExceptionPtr(exception_ptr* dest)
        {
            // Unlike CopyExceptionPtr, this does no null test and passes dest straight to Module1.
            Module1.__ExceptionPtrDestroy(dest);
        }
    }
}
/// <summary>
/// StructLayout Size fixes the exact byte count, so OpaqueBlock36 is 36 bytes though its one field
/// is 8; the remaining bytes have no managed name.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 36)]
[NativeCppClass]
[UnsafeValueType]
struct OpaqueBlock36
{
    long data;
}
[StructLayout(LayoutKind.Sequential, Size = 40)]
[NativeCppClass]
[UnsafeValueType]
struct OpaqueBlock40
{
    long data;
}
[StructLayout(LayoutKind.Sequential, Size = 43)]
[NativeCppClass]
[UnsafeValueType]
struct OpaqueBlock43
{
    long data;
}
[StructLayout(LayoutKind.Sequential, Size = 45)]
[NativeCppClass]
[UnsafeValueType]
struct OpaqueBlock45
{
    long data;
}
[StructLayout(LayoutKind.Sequential, Size = 47)]
[NativeCppClass]
[UnsafeValueType]
struct OpaqueBlock47
{
    long data;
}
/// <summary>
/// The A and B pairs have identical layouts, 20 and 28 bytes with one int, yet stay distinct types,
/// so a pointer to one needs a cast to become the other.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 20)]
[NativeCppClass]
struct OpaqueBlock20A
{
    int data;
}
[StructLayout(LayoutKind.Sequential, Size = 28)]
[NativeCppClass]
struct OpaqueBlock28A
{
    int data;
}
[StructLayout(LayoutKind.Sequential, Size = 20)]
[NativeCppClass]
struct OpaqueBlock20B
{
    int data;
}
[StructLayout(LayoutKind.Sequential, Size = 28)]
[NativeCppClass]
struct OpaqueBlock28B
{
    int data;
}
[StructLayout(LayoutKind.Sequential, Size = 12)]
[NativeCppClass]
struct OpaqueBlock12
{
    int data;
}
/// <summary>
/// A 32-byte struct in which only cbSize is named.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 32)]
[UnsafeValueType()]
[NativeCppClass]
struct _SP_DEVICE_INTERFACE_DATA
{
    long cbSize;
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass()]
struct _CUSTOM_SYSTEM_EVENT_TRIGGER_CONFIG
{
    long CustomTrigger;
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass()]
struct _EXCEPTION_POINTERS
{
    long ExceptionRecord;
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass()]
[UnsafeValueType()]
struct _EVENT_DATA_DESCRIPTOR
{
    long Ptr;
    /// <summary>
    /// Each nested union is 4 bytes with its int at offset 0 by explicit layout; the five unions
    /// differ only by name.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 4)]
    [NativeCppClass()]
    internal struct DescriptorUnionA
    {
        [FieldOffset(0)]
        int Ptr;
        [StructLayout(LayoutKind.Sequential, Size = 4)]
        [NativeCppClass()]
        internal struct DescriptorPaddingA
        {
            short Size;
        }
    }
    [StructLayout(LayoutKind.Explicit, Size = 4)]
    [NativeCppClass()]
    internal struct DescriptorUnionB
    {
        [FieldOffset(0)]
        int Ptr;
        [StructLayout(LayoutKind.Sequential, Size = 4)]
        [NativeCppClass()]
        internal struct DescriptorPaddingB
        {
            short Size;
        }
    }
    [StructLayout(LayoutKind.Explicit, Size = 4)]
    [NativeCppClass()]
    internal struct DescriptorUnionC
    {
        [FieldOffset(0)]
        int Ptr;
        [StructLayout(LayoutKind.Sequential, Size = 4)]
        [NativeCppClass()]
        internal struct DescriptorPaddingC
        {
            short Size;
        }
    }
    [StructLayout(LayoutKind.Explicit, Size = 4)]
    [NativeCppClass()]
    internal struct DescriptorUnionD
    {
        [FieldOffset(0)]
        int Ptr;
        [StructLayout(LayoutKind.Sequential, Size = 4)]
        [NativeCppClass()]
        internal struct DescriptorPaddingD
        {
            short Size;
        }
    }
    [StructLayout(LayoutKind.Explicit, Size = 4)]
    [NativeCppClass()]
    internal struct DescriptorUnionE
    {
        [FieldOffset(0)]
        int Ptr;
        [StructLayout(LayoutKind.Sequential, Size = 4)]
        [NativeCppClass()]
        internal struct DescriptorPaddingE
        {
            short Size;
        }
    }
}
/// <summary>
/// A 64-byte record holding a nested 32-byte parameter block; only the first field of each is
/// named.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 64)]
[NativeCppClass()]
struct EHExceptionRecord
{
    [StructLayout(LayoutKind.Sequential, Size = 32)]
    [NativeCppClass()]
    [CLSCompliant(false)]
    public struct EHParameters
    {
        long pThrowInfo;
    }
    long ExceptionCode;
}
/// <summary>
/// Size 16 matches a full GUID, of which only Data1 is named.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass()]
[UnsafeValueType()]
struct _GUID
{
    int Data1;
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass()]
[UnsafeValueType()]
struct _EVENT_DESCRIPTOR
{
    long opcode;
}
[StructLayout(LayoutKind.Sequential, Size = 24)]
[NativeCppClass()]
struct _SECURITY_ATTRIBUTES
{
    long nLength;
}
[StructLayout(LayoutKind.Sequential, Size = 20)]
[NativeCppClass()]
[UnsafeValueType()]
struct _DEVPROPKEY
{
    int pid;
}
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass()]
[UnsafeValueType()]
struct _DEVPROPCOMPKEY
{
    long Key;
}
[StructLayout(LayoutKind.Sequential, Size = 16)]
[NativeCppClass()]
[UnsafeValueType()]
struct _DEVICE_DATA_SET_RANGE
{
    long StartingOffset;
}
[StructLayout(LayoutKind.Sequential, Size = 28)]
[NativeCppClass()]
[UnsafeValueType()]
struct _DEVICE_MANAGE_DATA_SET_ATTRIBUTES
{
    int Size;
}
[StructLayout(LayoutKind.Sequential, Size = 36)]
[NativeCppClass()]
[UnsafeValueType()]
struct _DEVICE_MANAGE_DATA_SET_ATTRIBUTES_OUTPUT
{
    int Size;
}
[StructLayout(LayoutKind.Sequential, Size = 28)]
[NativeCppClass()]
[UnsafeValueType()]
struct _DEVICE_DSM_DEFINITION
{
    int Size;
}
/// <summary>
/// The 32 bytes match the sizes passed to Module1.@new and Module1.delete for ReadIo in
/// WiimoteDeviceInterface; changing Size here without changing those calls would make the
/// allocation and the struct disagree.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 32)]
[NativeCppClass()]
struct _OVERLAPPED
{
    long Internal;
    /// <summary>
    /// An 8-byte union whose Offset sits at offset 0; the padding struct names a 4-byte Offset.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 8)]
    [NativeCppClass()]
    internal struct OverlappedUnion
    {
        [FieldOffset(0)]
        long Offset;
        [StructLayout(LayoutKind.Sequential, Size = 8)]
        [NativeCppClass()]
        internal struct OverlappedPadding
        {
            int Offset;
        }
    }
}
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass()]
struct _Mbstatet
{
    int _Wchar;
}
/// <summary>
/// Each of these tag types has a 4-byte unused field, which only gives it a nonzero size.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 4)]
[NativeCppClass()]
struct HWND__
{
    int unused;
};
[StructLayout(LayoutKind.Sequential, Size = 4)]
[NativeCppClass()]
struct HDC__
{
    int unused;
};
[StructLayout(LayoutKind.Sequential, Size = 4)]
[NativeCppClass()]
struct HINSTANCE__
{
    int unused;
};
/// <summary>
/// Each holds one 8-byte pVtbl field and nothing else, so the first 8 bytes of such an object are
/// its vtable pointer.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass()]
struct IUnknown
{
    long pVtbl;
};
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass()]
struct ICorRuntimeHost
{
    long pVtbl;
};
[StructLayout(LayoutKind.Sequential, Size = 8)]
[NativeCppClass()]
struct ICLRRuntimeHost
{
    long pVtbl;
};
