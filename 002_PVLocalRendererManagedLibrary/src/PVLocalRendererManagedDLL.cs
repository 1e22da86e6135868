/*
 * Defines the native event callback: it receives an event pointer and private context, and its
 * bool result is marshaled as one byte.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Permissions;

[return: MarshalAs(UnmanagedType.U1)]
internal unsafe delegate bool LocalRendererEventCallbackDelegate(PVLocalRendererEvent* pEvent, void* pPrivate);
