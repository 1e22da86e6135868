/*
 * Declares the interface through which an owner exposes its MMAppController, so code holding only
 * this interface can reach the UI controller.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Security.Principal;

using MediaManager.Views;
using MediaManager.Controls;
using MediaManager.Properties;
using PVControlPointManagedLibrary;

namespace MediaManager
{
    /// <summary>
    /// Owner of the UI controller.
    /// </summary>
    internal interface IMMAppController
    {
        MMAppController Controller { get; }
    }
}
