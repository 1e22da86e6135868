using System;
using System.Collections.Generic;
using System.Security;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;

namespace CrtImplementationDetails
{
    /// <summary>
    /// Process-wide stack of cleanup handlers, run at domain unload or process exit; the stack
    /// makes the last added handler run first.
    /// </summary>
    internal class ModuleUninitializer : System.Collections.Stack
    {
        [SecurityCritical]
        static ModuleUninitializer()
        {
            lock_ = new object();
            _ModuleUninitializer = new ModuleUninitializer();
        }
        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            // One handler serves both events, so both can fire; each registered handler may be
            // called twice.
            EventHandler handler = new EventHandler(SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += handler;
            AppDomain.CurrentDomain.ProcessExit += handler;
        }
        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool acquiredLock = false;
            // Constrained regions and PrepareDelegate compile the code ahead of time, so the
            // handler can still run late in shutdown.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                // The lock is taken inside try and released only if acquired, so an exception
                // while entering cannot leave it held.
                Monitor.Enter(lock_, ref acquiredLock);
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            }
            finally
            {
                if (acquiredLock)
                {
                    Monitor.Exit(lock_);
                }
            }
        }
        [SecurityCritical]
        [PrePrepareMethod]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool acquiredLock = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(lock_, ref acquiredLock);
                // Runs while holding the lock; a handler that calls AddHandler from another thread
                // would block until this finishes.
                foreach (EventHandler handler in this)
                {
                    handler(source, arguments);
                }
            }
            finally
            {
                if (acquiredLock)
                {
                    Monitor.Exit(lock_);
                }
            }
        }
        private static object lock_;
        internal static ModuleUninitializer _ModuleUninitializer;
    }
}
