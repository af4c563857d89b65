/*
 * Runs the launcher command through HostRun with scripted replies, then checks the printed panel
 * title, four tab names and a card label, and that the clicked card's command left one object on
 * its layer.
 */
using Xunit;

namespace MIVENIX.Tests
{
    public class LauncherTests
    {
        [Fact]
        public void LoadRegistersPanel_CardClickRunsItsCommand()
        {
            var doc = HostRun.NewDoc();
            var output = HostRun.Run("mivenixCommandLauncher", "1=2", "1=1", "3 click", "0,0", "", "0 close");

            Assert.Contains("MIVENIX コマンドランチャー", output);
            foreach (var tab in new[] { "図面作成", "土壁", "パス・Gcode", "ユーティリティ" })
                Assert.Contains(tab, output);
            Assert.Contains("土壁ブロック作成", output);
            Assert.Contains("▶ コマンド実行: 柱挿入", output);
            Assert.Single(HostRun.OnLayer(doc, "図面::平面図::柱"));
        }
    }
}
