using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}

// The C++ runtime support that starts the module and runs its exit lists.
internal partial class Module1
{
    // uint.MaxValue: no native entry point ran, so managed code may run at any time.
    internal static uint __native_dllmain_reason = uint.MaxValue;
    internal static bool perProcessInitialized;
    internal static bool nativeInitialized;
    internal static bool needsCrtExit;
    internal static __enative_startup_state __native_startup_state;
    internal static bool startupComplete;
    internal static int activeDomainCount;
    internal static unsafe void** processExitListBegin;
    internal static unsafe void** processExitListEnd;
    internal static uint processExitListSize;
    // The exit lists hold their entries, of type delegate*<void>, as void*: Mono cannot load a
    // pointer to a function pointer type.

    [ModuleInitializer]
    internal static unsafe void StartModule()
    {
        c.LanguageSupport languageSupport;
        InitializeLanguageSupport(&languageSupport);
        try
        {
            LoadModuleSafely(&languageSupport);
        }
        finally
        {
            DisposeLanguageSupport(&languageSupport);
        }
    }

    // The process-wide exit list.
    internal static bool HasPerProcessInitialization()
    {
        return true;
    }

    // No native variables to initialise: the native libraries are linked in as managed code.
    internal static bool HasNativeInitialization()
    {
        return false;
    }

    /// <summary>
    /// Runs each startup stage after storing the message that a failure in it reports.
    /// </summary>
    [SecurityCritical]
    internal static unsafe void InitializeModule(c.LanguageSupport* b)
    {
        if (AppDomain.CurrentDomain.IsDefaultAppDomain())
        {
            InitializeDefaultAppDomain(b);
        }
        if (HasPerProcessInitialization() && !perProcessInitialized)
        {
            SetHandleTarget((ManagedStringRoot*)b, "The C++ module failed to load during process initialization.\n");
            _initatexit_m();
            perProcessInitialized = true;
        }
        SetHandleTarget((ManagedStringRoot*)b, "The C++ module failed to load during appdomain initialization.\n");
        _initatexit_app_domain();
        RegisterForDomainUnload(b);
        unloadRegistrations++;
        // After the unload handler, so that the process list runs after the app-domain list.
        AppDomain.CurrentDomain.ProcessExit += (source, arguments) => OnProcessExit(null);
        startupComplete = true;
    }

    // The default domain holds a reference to the exit lists' lock until the last domain unloads.
    [SecurityCritical]
    internal static void RunDefaultDomainInitialization()
    {
        AddRefLock();
    }

    [SecurityCritical]
    internal static void ReleaseDefaultDomain()
    {
        ReleaseRefLock();
    }

    [SecurityCritical]
    internal static unsafe void _app_exit_callback()
    {
        RunExitList(ref __onexitbegin_app_domain, ref __onexitend_app_domain, ref __exit_list_size_app_domain);
    }

    [SecurityCritical]
    internal static unsafe void _exit_callback()
    {
        RunExitList(ref processExitListBegin, ref processExitListEnd, ref processExitListSize);
    }

    /// <summary>
    /// Calls the entries of an exit list from the last registered to the first, each once, then
    /// frees the list and releases its reference to the lock. A list never set up, or already run,
    /// has size 0.
    /// </summary>
    [SecurityCritical]
    internal static unsafe void RunExitList(ref void** begin, ref void** end, ref uint size)
    {
        if (size == 0)
        {
            return;
        }
        void** first = (void**)DecodePointer(begin);
        for (void** entry = (void**)DecodePointer(end) - 1; entry >= first; entry--)
        {
            delegate*<void> function = (delegate*<void>)*entry;
            *entry = null;
            if (function != null)
            {
                function();
            }
        }
        Marshal.FreeHGlobal(new IntPtr(first));
        begin = null;
        end = null;
        size = 0;
        ReleaseRefLock();
    }

    // The lock object, held through the GCHandle in gcHandleCookie; null when there is none.
    [SecurityCritical]
    internal static object GetLockObject()
    {
        ValueType handle = GetStoredValue();
        return handle == null ? null : ((GCHandle)handle).Target;
    }

    [SecurityCritical]
    internal static unsafe void AssignStoredValue(object value)
    {
        gcHandleCookie = GCHandle.ToIntPtr(GCHandle.Alloc(value)).ToPointer();
    }

    [SecurityCritical]
    internal static unsafe void ReleaseStoredValue()
    {
        ValueType handle = GetStoredValue();
        if (handle != null)
        {
            ((GCHandle)handle).Free();
            gcHandleCookie = null;
        }
    }

    // The C++ runtime's operator new, delete and delete[].
    internal static unsafe void* @new(uint size)
    {
        return Allocate(size);
    }

    internal static unsafe void delete(void* memory)
    {
        Free(memory);
    }

    internal static unsafe void gsn(void* memory)
    {
        Free(memory);
    }
}
