using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Security.Permissions;
using System.Threading;

namespace CrtImplementationDetails
{
    /// <summary>
    /// Stack of cleanup handlers that run together when the application domain unloads or the
    /// process exits; being a stack, the last handler added runs first.
    /// </summary>
    internal class ModuleUninitializer : Stack
    {
        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool enter = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                // The ref flag is set only once the lock is really held, so the finally block
                // releases it only in that case, even if entry is interrupted.
                Monitor.Enter(@lock, ref enter);
                // Prepared ahead so the handler can be invoked during unload without needing to be
                // compiled then.
                RuntimeHelpers.PrepareDelegate(handler);
                Push(handler);
            }
            finally
            {
                if (enter)
                {
                    Monitor.Exit(@lock);
                }
            }
        }

        [SecurityCritical]
        static ModuleUninitializer()
        {
            // The lock is created before the instance so that handlers can never be pushed without
            // a lock to guard them.
            @lock = new Object();
            ModuleUninitializer._ModuleUninitializer = new ModuleUninitializer();
        }
        static Object @lock;
        internal static ModuleUninitializer _ModuleUninitializer;
        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler SingletonDomainUnload = new EventHandler(this.SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += SingletonDomainUnload;
            // The same method is attached to both events, so the handlers may run once for each
            // event if both fire.
            AppDomain.CurrentDomain.ProcessExit += SingletonDomainUnload;
        }

        [PrePrepareMethod]
        [SecurityCritical]
        private void SingletonDomainUnload(Object source, EventArgs arguments)
        {
            bool enter = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                Monitor.Enter(@lock, ref enter);
                // The stack enumerator yields the most recently pushed handler first.
                IEnumerator each = this.GetEnumerator();
                try
                {
                    while (each.MoveNext())
                    {
                        ((EventHandler)each.Current)(source, arguments);
                    }
                }
                finally
                {
                    // The enumerator is disposed only if it implements IDisposable.
                    IDisposable disposable = each as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }
            finally
            {
                if (enter)
                {
                    Monitor.Exit(@lock);
                }
            }
        }
    }
}
