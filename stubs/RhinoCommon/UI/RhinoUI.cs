// Stands in for RhinoCommon's Rhino.UI: the main Eto window, semi-modal dialogs, message boxes and
// dockable panels (a panel opens as a non-modal window of the headless Eto platform).
using System;
using System.Collections.Generic;
using Eto.Forms;
using Rhino.PlugIns;
using Rhino.Runtime;

namespace Rhino.UI
{
    public enum ShowMessageButton { OK }

    public enum ShowMessageIcon { Error, Information }

    public static class RhinoEtoApp
    {
        static Window mainWindow;

        /// <summary>Rhino's main window: an Eto form that is never shown, owner of the plug-in's dialogs.</summary>
        public static Window MainWindow
        {
            get
            {
                HeadlessEtoPlatform.Initialize();
                return mainWindow ?? (mainWindow = new Form { Title = "Rhino" });
            }
        }
    }

    public static class EtoExtensions
    {
        /// <summary>Shows the dialog modally (typed lines act on it until it closes) and returns its result.</summary>
        public static T ShowSemiModal<T>(this Dialog<T> dialog, RhinoDoc document, Window parent) => dialog.ShowModal(parent);
    }

    public static class Dialogs
    {
        public static void ShowMessage(string message, string title, ShowMessageButton buttons, ShowMessageIcon icon)
        {
            HostIO.WriteLine($"[{title} {icon}] {message}");
        }
    }

    public static class Panels
    {
        static readonly Dictionary<Type, string> registered = new Dictionary<Type, string>();
        static readonly Dictionary<Type, Form> hosts = new Dictionary<Type, Form>();

        public static void RegisterPanel(PlugIn plugin, Type panelType, string caption, System.Drawing.Icon icon)
        {
            registered[panelType] = caption;
        }

        /// <summary>Creates the registered panel whose type has this Guid and shows it, hosted in a window titled with its caption.</summary>
        public static void OpenPanel(Guid panelId)
        {
            foreach (var r in registered)
            {
                if (r.Key.GUID != panelId) continue;
                HeadlessEtoPlatform.Initialize();
                if (!hosts.TryGetValue(r.Key, out var host) || !((EtoHandlerProxy)host.Handler).IsOpen)
                    hosts[r.Key] = host = new Form { Title = r.Value, Content = (Control)Activator.CreateInstance(r.Key) };
                host.Show();
                return;
            }
            HostIO.WriteLine($"Panel {panelId} is not registered.");
        }
    }
}

namespace Rhino.UI.Controls
{
    // The plug-in imports this namespace; it uses none of its types.
    internal static class NamespaceAnchor { }
}
