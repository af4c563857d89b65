/*
 * Builds a dockable Rhino panel with one tab page for each tab returned by
 * CommandCatalog.GetTabs(). Each page holds a thin strip in the tab's header colour and a vertical
 * list of cards, all inside one Scrollable. Clicking a card passes the entry's English name to
 * RhinoApp.RunScript. Card widths are set in code from the scroll's client width, and this is
 * reapplied after each page is built, whenever a Scrollable resizes, and whenever the selected tab
 * changes. BuildContent must run before LoadCatalogToTabs because it creates the shared _tabs. The
 * lookup helpers depend on the page shape Scrollable → StackLayout { header, card stack }.
 */
using System;
using System.Linq;

using System.Runtime.InteropServices;
using Rhino;
using Rhino.UI;
using Rhino.UI.Controls;

using Eto.Drawing;
using Eto.Forms;

namespace MIVENIX.Panels
{
    /// <summary>
    /// The fixed GUID is the identity of this panel type, so changing it makes it a different
    /// panel.
    /// </summary>
    [Guid("D7E4A1E3-1B3D-4B52-A0A8-2E9B3A0F0A11")]
    public class CommandLauncherPanel : Panel
    {
        /// <summary>
        /// This is only a starting width; the page height is left to the layout (-1).
        /// </summary>
        private const int DEFAULT_PANEL_WIDTH = 470;   // 既定の推奨幅（ヘッダ折返し防止）
        /// <summary>
        /// This is used both as the card stack's padding and, doubled, in UpdateCardWidths, so the
        /// two stay in step.
        /// </summary>
        private const int OUTER_MARGIN       = 12;     // ページ内外周の余白
        private const int BORDER_THICK       = 1;      // 枠線
        /// <summary>
        /// This is used as the card's inner padding and also as the vertical gap between cards.
        /// </summary>
        private const int CARD_H_PADDING     = 10;     // カード内側の余白

        /// <summary>
        /// The TabControl is created in BuildContent and shared by the page builder, the tab-switch
        /// handler and the Find* helpers.
        /// </summary>
        private TabControl _tabs;
        private readonly Color PAGE_GRAY   = Color.FromArgb(245, 245, 245, 255);
        private readonly Color BORDER_GRAY = Color.FromArgb(180, 180, 180, 255);

        public CommandLauncherPanel()
        {
            // _tabs is assigned inside BuildContent, so the page loading and the handler below
            // would dereference null if this step came later.
            this.Content = BuildContent();
            // パネルの既定幅（ドック時のヘッダ折返し抑止）
            this.Size = new Size(DEFAULT_PANEL_WIDTH, -1);

            // カタログからページ構成（1ページ1ヘッダー1スクロール）
            LoadCatalogToTabs();

            // ページ切替の直後にカード幅を再適用
            _tabs.SelectedIndexChanged += (_, __) =>
            {
                // Both helpers return null when no page is selected or the page does not have the
                // layout built in LoadCatalogToTabs, and then no resize is queued.
                var stack = FindActiveStack();
                var scroll = FindActiveScroll();
                if (stack != null && scroll != null)
                    Application.Instance.AsyncInvoke(() => UpdateCardWidths(stack, scroll));
            };
        }

        // ---- UI構築 ----
        private Control BuildContent()
        {
            _tabs = new TabControl
            {
                BackgroundColor = PAGE_GRAY
            };

            // Root layout
            var root = new DynamicLayout
            {
                Padding = new Padding(0),
                Spacing = Size.Empty
            };

            // Yscale:true で縦の余白をタブ側に渡す
            root.Add(_tabs, yscale: true);
            return root;
        }

        // ---- カタログ → ページ生成 ----
        private void LoadCatalogToTabs()
        {
            // Clearing first means a repeated load replaces the pages instead of appending
            // duplicates.
            _tabs.Pages.Clear();

            var tabs = MIVENIX.Utilities.CommandCatalog.GetTabs();
            // Pages are added in the order the catalog returns its tabs.
            foreach (var tab in tabs)
            {
                // 1ページ＝ヘッダ＋スクロールを包むための親レイアウトをページにセット
                var page = new TabPage
                {
                    Text = tab.TabName,
                    BackgroundColor = PAGE_GRAY
                };

                // ヘッダー（タブ色の 3px の帯）
                var header = new Panel
                {
                    BackgroundColor = tab.HeaderBackColor.ToEto(),
                    Height = 3
                };

                // カード一覧（StackLayout を“単一スクロール内”に配置）
                var stack = new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    Spacing = CARD_H_PADDING,
                    Padding = new Padding(OUTER_MARGIN),
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                };

                foreach (var cmd in tab.Commands)
                {
                    // 各コマンド行をカードビルダーに委譲
                    var card = CreateCard(cmd);
                    // Cards keep the catalog's command order.
                    stack.Items.Add(new StackLayoutItem(card, HorizontalAlignment.Stretch));
                }

                // スクロール配置（各タブに完全に独立した Scrollable）
                var scroll = new Scrollable
                {
                    BackgroundColor = PAGE_GRAY,
                    ExpandContentWidth = true,
                    ExpandContentHeight = false,
                    Content = new StackLayout
                    {
                        Items = { header, stack },
                        Spacing = 0
                    }
                };

                // 右端見切れ防止：Scrollable の SizeChanged でカード幅を再計算
                scroll.SizeChanged += (_, __) => UpdateCardWidths(stack, scroll);

                // ページの内容はスクロール
                page.Content = scroll;
                // Each lambda above captures this page's own stack and scroll, so resizing one
                // page never touches another page's cards.
                _tabs.Pages.Add(page);

                // 初回幅合わせ（描画後に一度）
                Application.Instance.AsyncInvoke(() => UpdateCardWidths(stack, scroll));
            }

            // With an empty catalog no page exists and the selection is left unset. The tab-switch
            // handler is attached after this, so this first selection relies on the queued
            // per-page resize instead.
            if (_tabs.Pages.Count > 0)
                _tabs.SelectedIndex = 0;
        }

        /// <summary>
        /// A card is two nested Panels: the grey outer panel's 1px padding shows as the border
        /// around the white inner panel. UpdateCardWidths pattern-matches exactly this
        /// Panel-in-Panel shape, so changing it silently stops width fitting.
        /// </summary>
        private Control CreateCard(MIVENIX.Utilities.CommandEntry entry)
        {
            // 表示名（日本語）
            var titleLabel = new Label
            {
                Text = entry.DisplayNameJa,
                Font = new Font(SystemFont.Bold, 10),
                TextColor = Colors.Black
            };

            // 説明（日本語）
            var descLabel = new Label
            {
                Text = entry.DescriptionJa,
                Font = new Font(SystemFont.Default, 9),
                TextColor = Colors.Black,
                Wrap = WrapMode.Word
            };

            // 内側レイアウトと白背景パネル
            var innerLayout = new DynamicLayout
            {
                Padding = new Padding(CARD_H_PADDING, CARD_H_PADDING, CARD_H_PADDING, CARD_H_PADDING),
                Spacing = new Size(0, 6)
            };
            innerLayout.AddRow(titleLabel);
            innerLayout.AddRow(descLabel);

            var inner = new Panel
            {
                BackgroundColor = Colors.White,
                Content = innerLayout,
                // ここでの Width は効かないので、後段の幅再計算でピタ止めする
                Width = -1
            };

            // 取り囲む薄いグレー枠
            var card = new Panel
            {
                BackgroundColor = BORDER_GRAY,
                Padding = new Padding(BORDER_THICK),
                Content = inner,
                Width = -1
            };

            // ホバー効果（薄い青）
            inner.MouseEnter += (_, __) => inner.BackgroundColor = Color.FromArgb(230, 240, 255, 255);
            // Leaving always restores plain white, whatever colour was set before.
            inner.MouseLeave += (_, __) => inner.BackgroundColor = Colors.White;

            // クリックで実行
            card.MouseDown += (s, e) => RunCommand(entry);
            // The command runs on mouse press, not on release.
            return card;
        }

        

        // —— カード幅再計算：ページごとの StackLayout とスクロール幅を参照 ——
        private void UpdateCardWidths(StackLayout stack, Scrollable scroll)
        {
            // Calls can arrive deferred through AsyncInvoke, so null references are ignored
            // instead of throwing.
            if (stack == null || scroll == null) return;

            // スクロールのクライアント幅からカード幅を計算
            var clientWidth = Math.Max(0, scroll.ClientSize.Width);
            // For example, a client width of 446 gives a card width of 446 − 24 = 422 and an inner
            // width of 420. A width below 24 clamps to 0.
            var cardWidth   = Math.Max(0, clientWidth - OUTER_MARGIN * 2); // 白カードを「左右外周12px」に収める

            foreach (var item in stack.Items.OfType<StackLayoutItem>())
            {
                // Items that are not the two-level card Panels are skipped.
                if (item.Control is Panel card && card.Content is Panel inner)
                {
                    card.Width  = cardWidth;             // 枠Panelの幅
                    inner.Width = Math.Max(0, cardWidth - BORDER_THICK * 2); // 枠のぶん
                }
            }
        }

        // —— アクティブなタブページから StackLayout / Scrollable を見つける —— 
        private StackLayout FindActiveStack()
        {
            var page = _tabs.SelectedPage as TabPage;
            var scroll = page?.Content as Scrollable; // 1ページ＝1スクロール
            // Items[0] is the header strip and Items[1] is the card stack, so fewer than two items
            // means the page is not in the expected shape.
            if (scroll?.Content is StackLayout holder && holder.Items.Count >= 2)
            {
                if (holder.Items[1].Control is StackLayout cards)
                    return cards;
            }
            return null;
        }

        private Scrollable FindActiveScroll()
        {
            return (_tabs.SelectedPage as TabPage)?.Content as Scrollable;
        }

        private void RunCommand(MIVENIX.Utilities.CommandEntry entry)
        {
            // Entries with no English name do nothing, and nothing is logged.
            if (entry == null || string.IsNullOrWhiteSpace(entry.EnglishName))
                return;

            try
            {
                Rhino.RhinoApp.WriteLine("▶ コマンド実行: " + entry.DisplayNameJa);
                // The English name is sent as script text with echo on. Any exception is logged to
                // the command line so it does not escape the click handler.
                Rhino.RhinoApp.RunScript(entry.EnglishName, true);
            }
            catch (Exception ex)
            {
                Rhino.RhinoApp.WriteLine("[MIVENIX] RunScript error: " + ex.Message);
            }
        }
    }

    /// <summary>
    /// .NET System.Drawing.Color ←→ Eto.Drawing.Color の簡易拡張
    /// </summary>
    internal static class ColorConvert
    {
        /// <summary>
        /// Only the channel order changes: R, G, B and A are copied one to one. The header strip
        /// colour uses this.
        /// </summary>
        public static global::Eto.Drawing.Color ToEto(this System.Drawing.Color c)
            => Eto.Drawing.Color.FromArgb(c.R, c.G, c.B, c.A);
    }
}
