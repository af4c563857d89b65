/*
 * Registers a dockable command launcher panel with Rhino when the plug-in loads, using an icon
 * read from the assembly's embedded resources. The constructor stores the running instance in the
 * static Instance property.
 */
using System;
using System.IO;
using System.Reflection;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using System.Drawing;
using MIVENIX.Panels;

namespace MIVENIX
{
    public class MIVENIXPlugin : PlugIn
    {
        public MIVENIXPlugin()
        {
            Instance = this;
        }

        public static MIVENIXPlugin Instance { get; private set; }

        // パネルの一意IDを宣言
        public static readonly Guid CommandLauncherPanelId = new Guid("D7E4A1E3-1B3D-4B52-A0A8-2E9B3A0F0A11");

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // 埋め込みアイコンの取得
            Icon panelIcon = null;
            // The name is the default namespace followed by the dot-separated folder path and file
            // name of the embedded file. Any mismatch makes the stream null.
            var resourceName = "MIVENIX.Assets.launcher.ico"; // フォルダ構成によって変わる

            using (Stream iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (iconStream != null)
                {
                    panelIcon = new Icon(iconStream);
                }
                else
                {
                    // A missing icon is only logged. The panel is still registered with a null
                    // icon, and loading still returns Success.
                    RhinoApp.WriteLine("⚠ アイコンが読み込めませんでした。リソース名を確認してください。");
                }
            }

            // Dockableパネルを登録
            Rhino.UI.Panels.RegisterPanel(
                this,
                typeof(CommandLauncherPanel),
                "MIVENIX コマンドランチャー",
                panelIcon);

            return LoadReturnCode.Success;
        }
    }
}
