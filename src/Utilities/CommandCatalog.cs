/*
 * Defines the fixed set of launcher tabs and the commands on each. Each call to GetTabs builds new
 * lists, so a caller can change what it receives without affecting later calls. A CommandTab holds
 * a title, header and page colours, and an ordered list of CommandEntry items. Each CommandEntry
 * holds a Japanese display name, a Japanese description and an English command identifier.
 */
using System.Collections.Generic;
using System.Drawing;

namespace MIVENIX.Utilities
{
    /// <summary>
    /// All three strings default to empty rather than null, so an entry created without a value can
    /// be shown or compared without null checks.
    /// </summary>
    public class CommandEntry
    {
        public string DisplayNameJa { get; set; } = "";
        public string DescriptionJa { get; set; } = "";
        /// <summary>
        /// The identifier of the command the entry stands for. Every entry listed here starts with
        /// the same lowercase prefix followed by a camel-case verb phrase.
        /// </summary>
        public string EnglishName { get; set; } = "";
    }

    /// <summary>
    /// Groups commands under one tab heading and carries that tab's colours.
    /// </summary>
    public class CommandTab
    {
        public string TabName { get; set; } = "";
        /// <summary>
        /// These defaults apply only when a tab leaves its colours unset. All four tabs built below
        /// set every colour explicitly.
        /// </summary>
        public Color HeaderBackColor { get; set; } = Color.Gainsboro;
        public Color HeaderForeColor { get; set; } = Color.Black;
        public Color PageBackColor { get; set; } = Color.WhiteSmoke;
        /// <summary>
        /// List order is kept as written, so the commands inside a tab appear in the order they are
        /// added.
        /// </summary>
        public List<CommandEntry> Commands { get; set; } = new List<CommandEntry>();
    }

    public static class CommandCatalog
    {
        /// <summary>
        /// Returns four tabs in this order: drawing creation with 7 commands, soil walls with 4,
        /// paths and G-code with 6, and utilities with 3.
        /// </summary>
        public static List<CommandTab> GetTabs()
        {
            // Some descriptions state prerequisites. The print project must be created before
            // phase settings, and G-code generation expects a profile, an Excel settings file,
            // chosen beforehand.
            return new List<CommandTab>
            {
                // --- 図面作成 ---
                new CommandTab
                {
                    // All four tabs share the same dark header text, RGB 46,46,46, and page
                    // background, RGB 245,245,245. Only the header background colour tells them
                    // apart.
                    TabName = "図面作成",
                    HeaderBackColor = Color.FromArgb(225,201,166),
                    HeaderForeColor = Color.FromArgb(46,46,46),
                    PageBackColor = Color.FromArgb(245,245,245),
                    Commands = new List<CommandEntry>
                    {
                        new CommandEntry { DisplayNameJa = "テンプレートを開く", DescriptionJa = "プラグインに同梱のテンプレートファイルを開きます。", EnglishName = "mivenixOpenTemplateFromAssets" },
                        new CommandEntry { DisplayNameJa = "柱挿入", DescriptionJa = "指定した位置に柱ブロックを自動配置します。", EnglishName = "mivenixInsertColumn" },
                        new CommandEntry { DisplayNameJa = "在来壁作成", DescriptionJa = "中心線から在来構法の壁ジオメトリを自動生成します。軸線に沿って厚みを持つ壁を作成します。", EnglishName = "mivenixCreateTraditionalWall" },
                        new CommandEntry { DisplayNameJa = "ブロック挿入/変更", DescriptionJa = "挿入点を指定してブロックを新規配置、または既存ブロックを別タイプへ置き換えます。", EnglishName = "mivenixBlockInsertOrReplace" },
                        new CommandEntry { DisplayNameJa = "面積ラベルの作成", DescriptionJa = "面積基準線、室名や表示内容を指定してラベルを作成します。", EnglishName = "mivenixLabelRoomArea" },
                        new CommandEntry { DisplayNameJa = "面積ラベルの編集", DescriptionJa = "面積ラベルの表記内容や基準線を編集します。", EnglishName = "mivenixEditRoomAreaLabel" },
                        new CommandEntry { DisplayNameJa = "テキスト内の参照GUIDを変更", DescriptionJa = "選択したテキスト（Text / TextDot）に含まれる GUID を、次に選ぶオブジェクトの GUID に一括置換します。", EnglishName = "mivenixReplaceGuidsInTexts" }
                    }
                },

                // --- 土壁 ---
                new CommandTab
                {
                    TabName = "土壁",
                    HeaderBackColor = Color.FromArgb(196,154,108),
                    HeaderForeColor = Color.FromArgb(46,46,46),
                    PageBackColor = Color.FromArgb(245,245,245),
                    Commands = new List<CommandEntry>
                    {
                        new CommandEntry { DisplayNameJa = "土壁ブロック作成", DescriptionJa = "中心線を基準に、土を材料とした3Dプリント用の壁ブロックを生成します。プリント用モジュール単位で分割されます。", EnglishName = "mivenixCreateSoilWallBlocks" },
                        new CommandEntry { DisplayNameJa = "土壁外形線作成", DescriptionJa = "選択した土壁ブロックの外形線（輪郭）を抽出し、線要素として出力します。プリント領域や確認用の外周線を生成します。", EnglishName = "mivenixGenerateSoilWallCurves" },
                        new CommandEntry { DisplayNameJa = "土壁モデル作成", DescriptionJa = "複数の土壁ブロックをもとに、ソリッドモデルを生成します。各ブロックのユーザーテキスト情報をもとにモデルの高さを算出します。", EnglishName = "mivenixGenerateSoilWallSolids" },
                        new CommandEntry { DisplayNameJa = "土壁解析", DescriptionJa = "複数の土壁ブロックをもとに、パス全長と体積、単価から金額を計算します。", EnglishName = "mivenixComputeWallPathAndVolume" }
                    }
                },

                // --- パス・Gcode ---
                new CommandTab
                {
                    TabName = "パス・Gcode",
                    HeaderBackColor = Color.FromArgb(185,174,163),
                    HeaderForeColor = Color.FromArgb(46,46,46),
                    PageBackColor = Color.FromArgb(245,245,245),
                    Commands = new List<CommandEntry>
                    {
                        new CommandEntry { DisplayNameJa = "土壁プリントパス作成", DescriptionJa = "閉じた土壁ブロックを複数選択し、プリント経路（パス）を生成します。各ブロックのユーザーテキスト情報をもとに経路を自動構築します。", EnglishName = "mivenixGenerateSoilWallPaths" },
                        new CommandEntry { DisplayNameJa = "プリントプロジェクト作成", DescriptionJa = "新規プリントプロジェクトを作成します。まずプロジェクトを生成し、その後フェーズ設定を行います。", EnglishName = "mivenixCreateProject" },
                        new CommandEntry { DisplayNameJa = "プリントフェーズの設定", DescriptionJa = "プロジェクト内で各フェーズのプリント順序やプリンター位置を設定します。", EnglishName = "mivenixConfigurePhaseSetting" },
                        new CommandEntry { DisplayNameJa = "Gcode作成", DescriptionJa = "フェーズごとにGcodeを生成します。プロファイル（Excel設定ファイル）を事前に指定してください。", EnglishName = "mivenixGenerateGCode" },
                        new CommandEntry { DisplayNameJa = "Gcodeを解析", DescriptionJa = "Gcodeフォルダとプロファイルを選択し、解析結果をExcel形式で出力します。", EnglishName = "mivenixAnalyzeGCode" },
                        new CommandEntry { DisplayNameJa = "Gcodeプレビュー", DescriptionJa = "指定したGcodeフォルダをRhino上で点群として可視化します。プリント経路の確認に使用します。", EnglishName = "mivenixPreviewGCode" }
                    }
                },

                // --- ユーティリティ ---
                new CommandTab
                {
                    TabName = "ユーティリティ",
                    HeaderBackColor = Color.FromArgb(175,195,213),
                    HeaderForeColor = Color.FromArgb(46,46,46),
                    PageBackColor = Color.FromArgb(245,245,245),
                    Commands = new List<CommandEntry>
                    {
                        new CommandEntry { DisplayNameJa = "ユーザーテキスト表示", DescriptionJa = "選択したブロックのUserText属性を一覧で確認します。土壁ブロックの属性や条件確認に使用します。", EnglishName = "mivenixShowBlockUserText" },
                        new CommandEntry { DisplayNameJa = "複数レイヤーを選択レイヤー配下にコピー", DescriptionJa = "選択した複数のレイヤーを、指定したレイヤーの子レイヤーとして複製します。元の階層構造を保持したままコピーされます。", EnglishName = "mivenixCopyLayersAsChild" },
                        new CommandEntry { DisplayNameJa = "オブジェクトを複数レイヤーへコピー", DescriptionJa = "選択したオブジェクトを、指定した複数のレイヤー上にそれぞれ複製します。図面の整理や属性ごとの分配に利用できます。", EnglishName = "mivenixCopyObjectsToLayers" }
                    }
                }
            };
        }
    }
}
