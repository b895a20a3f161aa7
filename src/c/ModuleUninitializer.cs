/*
 * Keeps EventHandler callbacks on one shared stack and runs them when the current AppDomain
 * unloads or the process exits. The static constructor builds the lock and the single instance,
 * whose constructor subscribes both events to one method. AddHandler pushes under the lock, and
 * the unload method holds the same lock while it runs the handlers.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization;
using System.Security;
using System.Security.Policy;
using System.Security.Permissions;
using System.Collections;
using System.Threading;

namespace c
{
    /// <summary>
    /// Derives from Stack, so the handlers are stored in the instance itself and its enumerator
    /// yields the most recently pushed one first.
    /// </summary>
    class ModuleUninitializer : Stack
    {
        static private Object m_lock;
        internal static ModuleUninitializer _ModuleUninitializer;

        [SecurityCritical]
        static ModuleUninitializer()
        {
            m_lock = new Object();
            _ModuleUninitializer = new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler handler = new EventHandler(this.SingletonDomainUnload);

            // The same handler is subscribed to both events, so the stack runs on domain unload
            // and on process exit.
            AppDomain.CurrentDomain.DomainUnload += handler;
            AppDomain.CurrentDomain.ProcessExit += handler;
        }

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler) 
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                // The ref overload sets lockTaken only once the lock is held, so the finally block
                // releases only a lock actually acquired.
                Monitor.Enter(m_lock, ref lockTaken);
                // Prepares the handler ahead of time so it can be invoked inside the constrained
                // region at unload.
                RuntimeHelpers.PrepareDelegate(handler);
                Push(handler);
            }
            finally 
            { 
                if (lockTaken)
                {
                    Monitor.Exit(m_lock);
                }
            }
        }
    
        [SecurityCritical]
        [PrePrepareMethod]
        private void SingletonDomainUnload(Object source, EventArgs arguments) 
        {
            bool lockTaken = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                Monitor.Enter(m_lock, ref lockTaken);
                System.Collections.IEnumerator enumerator = this.GetEnumerator(); 

                try
                {
                    // Handlers run in reverse order of registration, each given the event's source
                    // and arguments.
                    while (enumerator.MoveNext()){
                        (enumerator.Current as EventHandler)(source, arguments); 
                    }
                }
                finally
                { 
                    System.IDisposable disp = enumerator as System.IDisposable;

                    if (disp != null) disp.Dispose();
                } 
            }
            finally
            { 
                if (lockTaken)
                {
                    Monitor.Exit(m_lock);
                }
            }
        }
    }

    [Serializable]
    class OpenMPWithMultipleAppdomainsException : Exception 
    {
        /// <summary>
        /// Serialization constructor that rebuilds the exception from SerializationInfo.
        /// </summary>
        protected OpenMPWithMultipleAppdomainsException(SerializationInfo info, StreamingContext context) : base(info, context) {}

        public OpenMPWithMultipleAppdomainsException() {}
    }
}
