// Part of the headless Eto platform that stands in for Rhino's UI: prints shown windows as numbered
// text and acts on them from typed lines (modal dialogs read lines until they close; non-modal
// windows and panels take lines between commands). Line syntax: README.md.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using Rhino.Runtime;

namespace Rhino.UI
{
    internal static class EtoConsole
    {
        static readonly List<Window> open = new List<Window>();
        static int lastNumber;
        const string Syntax = "N=value | N click | N row K | N activate K | N row K col C=value | esc | enter | 0 close";

        static EtoHandlerProxy H(Widget w) => (EtoHandlerProxy)w.Handler;
        static void Say(string s) => HostIO.WriteLine(s);

        // A callback type's two-parameter interface methods of one name, in interface order.
        static readonly Dictionary<(Type, string), MethodInfo[]> callbackMethods = new Dictionary<(Type, string), MethodInfo[]>();

        /// <summary>Raises a widget's event the way a platform does: through its callback's On… method.</summary>
        internal static bool Raise(Widget w, string method, EventArgs e)
        {
            var cb = ((ICallbackSource)w).Callback;
            if (cb == null) return false;
            var key = (cb.GetType(), method);
            if (!callbackMethods.TryGetValue(key, out var ms))
                callbackMethods[key] = ms = cb.GetType().GetInterfaces().SelectMany(i => i.GetMethods())
                    .Where(x => x.Name == method && x.GetParameters().Length == 2).ToArray();
            foreach (var m in ms)
            {
                var ps = m.GetParameters();
                if (!ps[0].ParameterType.IsInstanceOfType(w) || !ps[1].ParameterType.IsInstanceOfType(e)) continue;
                try { m.Invoke(cb, new object[] { w, e }); }
                catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); }
                return true;
            }
            return false;
        }

        // ---- windows ----

        internal static void ShowWindow(Window w)
        {
            if (H(w).IsOpen) { Print(w); return; }
            int number = ++lastNumber;
            open.Add(w);
            Opened(w, number, $"(window lines, between commands: [{number}:]{Syntax})");
        }

        internal static void RunModal(Window w)
        {
            if (!Opened(w, 0, $"(dialog lines: {Syntax})")) return;
            var h = H(w);
            while (h.IsOpen)
            {
                var line = HostIO.ReadLine();
                if (line == null)
                {
                    Act(w, "esc");
                    if (h.IsOpen) Closed(w);
                    break;
                }
                if (line.Length == 0) continue;
                Act(w, line);
                if (h.IsOpen) Print(w);
            }
        }

        internal static void CloseWindow(Window w)
        {
            if (H(w).IsOpen) Closed(w);
        }

        /// <summary>Marks the window open under number (0 = modal) and raises OnShown; unless that closed it,
        /// prints the window and the hint. False when it was closed.</summary>
        static bool Opened(Window w, int number, string hint)
        {
            var h = H(w);
            h.IsOpen = true;
            h.WindowNumber = number;
            Raise(w, "OnShown", EventArgs.Empty);
            if (!h.IsOpen) return false;
            Print(w);
            Say(hint);
            return true;
        }

        static void Closed(Window w)
        {
            H(w).IsOpen = false;
            open.Remove(w);
            Say($"[closed] {w.Title}");
            Raise(w, "OnClosed", EventArgs.Empty);
        }

        internal static bool TryHandleTopLevel(string line)
        {
            var m = Regex.Match(line?.Trim() ?? "", @"^(?:(\d+):)?(\d.*)$");
            if (!m.Success || open.Count == 0) return false;
            var w = m.Groups[1].Success ? open.FirstOrDefault(x => H(x).WindowNumber.ToString() == m.Groups[1].Value) : open.Last();
            if (w == null) { Say($"? no open window {m.Groups[1].Value}"); return true; }
            Act(w, m.Groups[2].Value);
            if (H(w).IsOpen) Print(w);
            return true;
        }

        /// <summary>File, folder and message dialogs: print, and read a path line where one is asked.</summary>
        internal static object ShowCommonDialog(EtoHandlerProxy h, Type iface)
        {
            string V(string key) => h.Values.TryGetValue(key, out var v) ? v as string : null;
            if (typeof(MessageBox.IHandler).IsAssignableFrom(iface))
            {
                Say($"[{V("Caption") ?? (h.Values.TryGetValue("Type", out var mt) ? mt.ToString() : "Message")}] {V("Text")}");
                // This always answers Ok, whatever buttons were asked for, whereas Eto's
                // MessageBox.Show returns the button the user picked.
                return DialogResult.Ok;
            }
            bool folder = typeof(SelectFolderDialog.IHandler).IsAssignableFrom(iface);
            bool openFile = typeof(OpenFileDialog.IHandler).IsAssignableFrom(iface);
            string filters = h.Widget is FileDialog fd && fd.Filters.Count > 0
                ? "; " + string.Join(", ", fd.Filters.Select(f => $"{f.Name} {string.Join(" ", f.Extensions)}")) : "";
            Say($"=== {V("Title") ?? (folder ? "Select folder" : "File")} === ({(folder ? "folder" : openFile ? "open file" : "save file")} dialog: type a path; empty line = Cancel{filters})");
            while (true)
            {
                var line = HostIO.ReadLine()?.Trim('"', ' ');
                if (string.IsNullOrEmpty(line)) { Say("[cancelled]"); return DialogResult.Cancel; }
                var path = Path.GetFullPath(line);
                if (folder ? !Directory.Exists(path) : openFile && !File.Exists(path)) { Say($"? not found: {path}"); continue; }
                h.Values[folder ? "Directory" : "FileName"] = path;
                return DialogResult.Ok;
            }
        }

        // ---- printing ----

        static List<(Control c, int depth)> Walk(Window w)
        {
            var acc = new List<(Control, int)>();
            void Visit(Control c, int depth)
            {
                if (c == null || !c.Visible) return;
                bool shown = !(c is Window) && Printable(c);
                if (shown) acc.Add((c, depth));
                if (IsCard(c)) return;
                if (shown) depth++;
                if (c is TabControl tc) { if (tc.SelectedPage != null) foreach (var ch in tc.SelectedPage.Controls) Visit(ch, depth); }
                else if (!(c is Grid) && !(c is ListControl) && c is Eto.Forms.Container ct) foreach (var ch in ct.Controls.ToList()) Visit(ch, depth);
            }
            Visit(w, 0);
            return acc;
        }

        static bool Printable(Control c) =>
            c is TextControl || c is NumericStepper || c is ListControl || c is Grid || c is TabControl || c is GroupBox || c is ProgressBar
            || IsCard(c);

        /// <summary>A panel the plug-in listens to for mouse clicks (a launcher card).</summary>
        static bool IsCard(Control c) => c is Panel && !(c is Drawable) && !(c is GroupBox) && H(c).Events.Contains(Control.MouseDownEvent);

        static IEnumerable<string> Texts(Control c) =>
            c is TextControl t ? new[] { One(t.Text) } : c is Eto.Forms.Container ct ? ct.Controls.Where(x => x.Visible).SelectMany(Texts) : new string[0];

        static void Print(Window w)
        {
            var h = H(w);
            Say(h.WindowNumber > 0 ? $"=== [window {h.WindowNumber}] {w.Title} ===" : $"=== {w.Title} ===");
            var items = Walk(w);
            for (int i = 0; i < items.Count; i++)
            {
                var pad = new string(' ', 2 + 2 * items[i].depth);
                var lines = Describe(items[i].c, w as Dialog);
                Say($"{pad}[{i + 1}] {lines[0]}{(items[i].c.Enabled ? "" : " (disabled)")}");
                foreach (var l in lines.Skip(1)) Say(pad + "    " + l);
            }
        }

        static string One(string s) => (s ?? "").Replace("\r\n", " ").Replace('\n', ' ');
        static string Cell(object v, Type type) => v is bool b ? (b ? "[x]" : "[ ]") : type == typeof(bool?) ? "[ ]" : One(v?.ToString());

        static List<string> Describe(Control c, Dialog dlg)
        {
            var r = new List<string>();
            switch (c)
            {
                case Button b: r.Add($"button: {One(b.Text)}{(dlg?.DefaultButton == b ? " (enter)" : "")}{(dlg?.AbortButton == b ? " (esc)" : "")}"); break;
                case CheckBox cb: r.Add($"check: [{(cb.Checked == true ? "x" : " ")}] {One(cb.Text)}"); break;
                case RadioButton rb: r.Add($"radio: ({(rb.Checked ? "o" : " ")}) {One(rb.Text)}"); break;
                case TextBox t: r.Add($"text: \"{One(t.Text)}\"{(string.IsNullOrEmpty(t.Text) && !string.IsNullOrEmpty(t.PlaceholderText) ? $" ({t.PlaceholderText})" : "")}"); break;
                case TextControl tc: r.Add($"label: {One(tc.Text)}"); break;
                case NumericStepper ns: r.Add($"number: {ns.Value.ToString("F" + Math.Min(15, Math.Max(0, ns.DecimalPlaces)), CultureInfo.InvariantCulture)}"); break;
                case ProgressBar pb: r.Add($"progress: {pb.Value} / {pb.MaxValue}"); break;
                case GroupBox gb: r.Add($"group: {One(gb.Text)}"); break;
                case TabControl tab:
                    r.Add("tabs: " + string.Join(" | ", tab.Pages.Select((p, i) => $"{(i == tab.SelectedIndex ? "*" : "")}{i + 1} {One(p.Text)}"))); break;
                case ListControl lc:
                    var texts = ItemTexts(lc);
                    string kind = lc is ComboBox ? "combo" : lc is ListBox ? "list" : "dropdown";
                    r.Add($"{kind}: " + (lc is ComboBox co ? $"\"{One(co.Text)}\"" : lc.SelectedIndex >= 0 ? $"{lc.SelectedIndex + 1} {One(texts[lc.SelectedIndex])}" : "(none)"));
                    for (int i = 0; i < texts.Count; i++) r.Add($"{(i == lc.SelectedIndex ? "*" : " ")} {i + 1} {One(texts[i])}");
                    break;
                case Grid g:
                    r.Add((g is TreeGridView ? "tree" : "grid") + ": columns " + string.Join(" | ", g.Columns.Select((col, i) =>
                        $"{i + 1} {(string.IsNullOrEmpty(col.HeaderText) ? (col.DataCell is CheckBoxCell ? "(check)" : "(text)") : col.HeaderText)}{(col.Editable ? "*" : "")}")));
                    var rows = GridRows(g); var selected = Selected(g, rows);
                    for (int i = 0; i < rows.Count; i++)
                    {
                        var (item, level) = rows[i];
                        var mark = item is ITreeGridItem ti && ti.Expandable ? (ti.Expanded ? "- " : "+ ") : "";
                        var cells = g.Columns.Where(col => col.Visible).Select(col => Cell(CellValue(col, item, out var ct), ct));
                        r.Add($"{(selected.Contains(i) ? "*" : " ")} {i + 1}: {new string(' ', 2 * level)}{mark}{string.Join(" | ", cells)}");
                    }
                    if (rows.Count == 0) r.Add("  (no rows)");
                    break;
                default: r.Add($"card: {string.Join(" — ", Texts(c).Where(x => x.Length > 0))} (click)"); break;
            }
            return r;
        }

        static List<string> ItemTexts(ListControl lc) =>
            H(lc).StoreItems().Select(x => lc.ItemTextBinding?.GetValue(x) ?? x?.ToString() ?? "").ToList();

        static List<(object item, int level)> GridRows(Grid g)
        {
            var rows = new List<(object, int)>();
            void Tree(ITreeGridStore<ITreeGridItem> store, int level)
            {
                for (int i = 0; store != null && i < store.Count; i++)
                {
                    var it = store[i];
                    rows.Add((it, level));
                    if (it != null && it.Expanded) Tree(it as ITreeGridStore<ITreeGridItem>, level + 1);
                }
            }
            if (g is TreeGridView tv) Tree(tv.DataStore, 0);
            else rows.AddRange(H(g).StoreItems().Select(x => (x, 0)));
            return rows;
        }

        /// <summary>The selected row numbers; rows are the grid's GridRows.</summary>
        static List<int> Selected(Grid g, List<(object item, int level)> rows)
        {
            if (g is TreeGridView tv) { var sel = tv.SelectedItem; return rows.Select((x, i) => (x, i)).Where(p => sel != null && ReferenceEquals(p.x.item, sel)).Select(p => p.i).ToList(); }
            return H(g).Rows();
        }

        /// <summary>A column's cell binding and the binding's value type (null when the cell has none).</summary>
        static (object binding, Type type) CellBinding(GridColumn col)
        {
            var binding = col.DataCell?.GetType().GetProperty("Binding")?.GetValue(col.DataCell);
            var bi = binding?.GetType().GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IIndirectBinding<>));
            return (binding, bi?.GetGenericArguments()[0]);
        }

        /// <summary>Calls GetValue or SetValue of a cell binding whose value type is type.</summary>
        static object CallBinding(object binding, Type type, string method, object[] args) =>
            typeof(IIndirectBinding<>).MakeGenericType(type).GetMethod(method).Invoke(binding, args);

        /// <summary>A cell's value through its column's cell binding; type is the binding's value type.</summary>
        static object CellValue(GridColumn col, object item, out Type type)
        {
            object binding;
            (binding, type) = CellBinding(col);
            return type == null ? null : CallBinding(binding, type, "GetValue", new[] { item });
        }

        // ---- acting on a line ----

        static void Act(Window w, string line)
        {
            try { Do(w, line.Trim()); }
            catch (Exception ex)
            {
                while (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
                Say($"[error] {ex.GetType().Name}: {ex.Message}");
            }
        }

        static void Do(Window w, string s)
        {
            var low = Regex.Replace(s.ToLowerInvariant(), @"\s+", " ");
            if (low == "esc" || low == "0 esc") { Key(w, Keys.Escape); return; }
            if (low == "enter" || low == "0 enter") { Key(w, Keys.Enter); return; }
            if (low == "0 close") { CloseWindow(w); return; }
            var m = Regex.Match(s, @"^(\d+)\s*(.*)$", RegexOptions.Singleline);
            if (!m.Success) { Say($"? not a window line: {s}  ({Syntax})"); return; }
            var items = Walk(w);
            int n = int.Parse(m.Groups[1].Value);
            if (n < 1 || n > items.Count) { Say($"? no control {n}"); return; }
            var c = items[n - 1].c;
            if (!c.Enabled) { Say($"? control {n} is disabled"); return; }
            var tail = m.Groups[2].Value;
            Match t;
            if (tail.StartsWith("=")) SetValue(c, n, tail.Substring(1));
            else if (tail.Length == 0 || tail.Equals("click", StringComparison.OrdinalIgnoreCase)) Click(c, n);
            else if ((t = Regex.Match(tail, @"^row\s+(\d+)\s+col\s+(\d+)\s*=(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline)).Success)
                EditCell(c, n, int.Parse(t.Groups[1].Value), int.Parse(t.Groups[2].Value), t.Groups[3].Value);
            else if ((t = Regex.Match(tail, @"^row\s+(\d+)$", RegexOptions.IgnoreCase)).Success) SelectRow(c, n, int.Parse(t.Groups[1].Value));
            else if ((t = Regex.Match(tail, @"^activate(?:\s+(\d+))?$", RegexOptions.IgnoreCase)).Success)
            {
                if (t.Groups[1].Success && !SelectRow(c, n, int.Parse(t.Groups[1].Value))) return;
                Activate(w, c, n);
            }
            else Say($"? not understood: {s}  ({Syntax})");
        }

        static void Key(Window w, Keys key)
        {
            var e = new KeyEventArgs(key, KeyEventType.KeyDown, null);
            Raise(w, "OnKeyDown", e);
            if (e.Handled || !H(w).IsOpen || !(w is Dialog d)) return;
            var b = key == Keys.Escape ? d.AbortButton : d.DefaultButton;
            if (b != null && b.Enabled) Raise(b, "OnClick", EventArgs.Empty);
            else if (key == Keys.Escape) CloseWindow(d);
        }

        static MouseEventArgs Mouse() => new MouseEventArgs(MouseButtons.Primary, Keys.None, PointF.Empty, null, 1f);

        static void Click(Control c, int n)
        {
            switch (c)
            {
                case Button b: Raise(b, "OnClick", EventArgs.Empty); break;
                case RadioButton rb: rb.Checked = true; Raise(rb, "OnClick", EventArgs.Empty); break;
                case Panel p when IsCard(p):
                    Raise(p, "OnMouseDown", Mouse()); Raise(p, "OnMouseUp", Mouse()); break;
                default: Say($"? control {n} cannot be clicked (lists: {n} row K / {n} activate K)"); break;
            }
        }

        static bool Bool(string v, out bool b)
        {
            v = v.Trim().ToLowerInvariant();
            b = v == "true";
            return b || v == "false" || v == "";
        }

        static int Find(List<string> texts, string v)
        {
            int i = texts.IndexOf(v);
            if (i < 0) i = texts.FindIndex(x => string.Equals(x, v.Trim(), StringComparison.OrdinalIgnoreCase));
            if (i < 0 && int.TryParse(v.Trim(), out var k) && k >= 1 && k <= texts.Count) i = k - 1;
            return i;
        }

        static void SetValue(Control c, int n, string v)
        {
            switch (c)
            {
                case CheckBox cb:
                    if (Bool(v, out var on)) cb.Checked = on; else Say($"? {n}=true or {n}=false");
                    break;
                case RadioButton rb:
                    if (!Bool(v, out var r)) Say($"? {n}=true or {n}=false");
                    else { rb.Checked = r; if (r) Raise(rb, "OnClick", EventArgs.Empty); }
                    break;
                case ListControl lc:
                    var texts = ItemTexts(lc);
                    int i = Find(texts, v);
                    if (lc is ComboBox co && (i < 0 || texts[i] != v))
                    {
                        if (i >= 0 && !int.TryParse(v.Trim(), out _)) i = -1;
                        if (i < 0) { lc.SelectedIndex = -1; co.Text = v; return; }
                    }
                    if (i < 0) { Say($"? no item '{v}' in control {n}"); return; }
                    lc.SelectedIndex = i;
                    break;
                case TabControl tab:
                    int p = Find(tab.Pages.Select(x => x.Text ?? "").ToList(), v);
                    if (p < 0) Say($"? no tab '{v}'"); else tab.SelectedIndex = p;
                    break;
                case TextBox tb: tb.Text = v; break;
                case NumericStepper ns:
                    if (double.TryParse(v.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) ns.Value = d;
                    else Say($"? not a number: {v}");
                    break;
                default: Say($"? control {n} takes no value"); break;
            }
        }

        static bool SelectRow(Control c, int n, int k) => SelectRow(c, n, k, c is Grid g ? GridRows(g) : null);

        /// <summary>Selects row k (1-based) of a list or grid control; rows are a grid's GridRows.</summary>
        static bool SelectRow(Control c, int n, int k, List<(object item, int level)> rows)
        {
            int count = c is ListControl lc0 ? ItemTexts(lc0).Count : rows?.Count ?? -1;
            if (count < 0) { Say($"? control {n} has no rows"); return false; }
            if (k < 1 || k > count) { Say($"? control {n} has no row {k}"); return false; }
            switch (c)
            {
                case ListControl lc: lc.SelectedIndex = k - 1; break;
                case TreeGridView tv: tv.SelectedItem = (ITreeGridItem)rows[k - 1].item; break;
                case GridView gv: H(gv).SetSelectedRows(new[] { k - 1 }); break;
            }
            return true;
        }

        static void Activate(Window w, Control c, int n)
        {
            int row;
            if (c is ListBox lb) row = lb.SelectedIndex;
            else if (c is Grid g) { var sel = Selected(g, GridRows(g)); row = sel.Count > 0 ? sel[0] : -1; }
            else { Say($"? control {n} cannot be activated"); return; }
            if (row < 0) { Say($"? select a row first: {n} activate K"); return; }
            Raise(c, "OnMouseDoubleClick", Mouse());
            if (H(w).IsOpen && c is ListBox) Raise(c, "OnActivated", EventArgs.Empty);
        }

        static void EditCell(Control c, int n, int k, int j, string v)
        {
            if (!(c is Grid g)) { Say($"? control {n} has no cells"); return; }
            if (j < 1 || j > g.Columns.Count) { Say($"? control {n} has no column {j}"); return; }
            var rows = GridRows(g);
            if (!SelectRow(c, n, k, rows)) return;
            var col = g.Columns[j - 1];
            if (!col.Editable) { Say($"? column {j} is read-only"); return; }
            var item = rows[k - 1].item;
            var (binding, type) = CellBinding(col);
            if (type == null) { Say($"? column {j} has no cell binding"); return; }
            object value = v;
            if (type == typeof(bool) || type == typeof(bool?)) { if (!Bool(v, out var b)) { Say($"? {n} row {k} col {j}=true or =false"); return; } value = b; }
            CallBinding(binding, type, "SetValue", new[] { item, value });
        }
    }
}
