#if WINDOWS_EXCLUDE_PROJECT
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace MIVENIX.Commands
{
    /// <summary>
    /// Opens MIVENIX Command Launcher Panel.
    /// </summary>
    public class CommandLauncherPanelCommand : Command
    {
        public override string EnglishName => "mivenixCommandLauncher";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Rhino.UI.Panels.OpenPanel(MIVENIXPlugin.CommandLauncherPanelId);
            return Result.Success;
        }
    }
}
#endif
