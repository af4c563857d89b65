// Stands in for the Eto platform that Rhino supplies (Eto.Wpf / Eto.Mac): a headless Eto.Platform
// whose every handler is a DispatchProxy that keeps property values, so Eto widgets can be built,
// shown as text and driven by typed lines (see EtoConsole).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Eto;
using Eto.Drawing;
using Eto.Forms;

namespace Rhino.UI
{
    public static class HeadlessEtoPlatform
    {
        static HeadlessPlatform platform;

        /// <summary>Creates the headless platform and the Eto application once; later calls only make it current on this thread.</summary>
        public static void Initialize()
        {
            if (platform == null)
            {
                var p = new HeadlessPlatform();
                var create = typeof(DispatchProxy).GetMethod("Create", BindingFlags.Public | BindingFlags.Static);
                foreach (var t in typeof(Widget).Assembly.GetTypes())
                {
                    if (!t.IsInterface || !t.IsNestedPublic || t.Name != "IHandler" || t.ContainsGenericParameters) continue;
                    var make = create.MakeGenericMethod(t, typeof(EtoHandlerProxy));
                    var iface = t;
                    p.Add(t, () => { var h = (EtoHandlerProxy)make.Invoke(null, null); h.Iface = iface; return h; });
                }
                platform = p;
            }
            if (Platform.Instance != platform) Platform.Initialize(platform);
            if (Application.Instance == null) new Application(platform).Attach();
        }

        /// <summary>A typed line for an open non-modal window or panel; false when the line is not window syntax (or no window is open).</summary>
        public static bool TryHandleLine(string line)
        {
            Initialize();
            return EtoConsole.TryHandleTopLevel(line);
        }

        sealed class HeadlessPlatform : Platform
        {
            public override string ID => "Headless";
        }
    }

    /// <summary>The handler of every Eto widget: properties live in a dictionary, the few behaviours Eto needs are below.
    /// Public only because Mono's DispatchProxy cannot derive from an internal class.</summary>
    public class EtoHandlerProxy : DispatchProxy
    {
        internal Type Iface;
        internal readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        internal readonly HashSet<string> Events = new HashSet<string>();
        internal bool IsOpen;
        internal int WindowNumber;
        internal Widget Widget => Values.TryGetValue("Widget", out var w) ? w as Widget : null;

        static readonly HashSet<string> TrueByDefault = new HashSet<string> { "Enabled", "Visible" };

        bool Is<T>() => typeof(T).IsAssignableFrom(Iface);

        protected override object Invoke(MethodInfo m, object[] a)
        {
            string n = m.Name;
            if (n.StartsWith("get_") && a.Length == 0) return Get(n.Substring(4), m.ReturnType);
            if (n.StartsWith("set_") && a.Length == 1) { Set(n.Substring(4), a[0]); return null; }
            switch (n)
            {
                // Subscribing to an event only records its name here, because no native control
                // exists to fire it, so change events come only from Set below when a stored value
                // changes.
                case "HandleEvent": Events.Add((string)a[0]); return null;
                case "ShowModal": EtoConsole.RunModal((Window)Widget); return null;
                case "Show" when Is<Form.IHandler>(): EtoConsole.ShowWindow((Window)Widget); return null;
                case "Close" when Is<Window.IHandler>(): EtoConsole.CloseWindow((Window)Widget); return null;
                case "ShowDialog": return EtoConsole.ShowCommonDialog(this, Iface);
                // Runs the action at once on the calling thread, unlike Eto's
                // Application.AsyncInvoke, which queues it to run later on the UI thread.
                case "AsyncInvoke": ((Action)a[0])(); return null;
                case "Create" when Is<RadioButton.IHandler>():
                    var rb = (RadioButton)Widget; var ctl = (RadioButton)a[0] ?? rb;
                    var cp = (EtoHandlerProxy)ctl.Handler;
                    if (!(cp.Values.TryGetValue("Group", out var g) && g is List<RadioButton> list)) cp.Values["Group"] = list = new List<RadioButton> { ctl };
                    if (!list.Contains(rb)) list.Add(rb);
                    Values["Group"] = list;
                    return null;
                case "Create" when Is<FontFamily.IHandler>() && a.Length == 1 && a[0] is string name:
                    Values["Name"] = Values["LocalizedName"] = name; return null;
                case "InsertTab":
                    if ((int)Get("SelectedIndex", typeof(int)) < 0) Values["SelectedIndex"] = 0;
                    return null;
                case "ClearTabs": Values["SelectedIndex"] = -1; return null;
            }
            return Default(n, m.ReturnType);
        }

        object Get(string name, Type type)
        {
            if (name == "SelectedIndex" && Is<ListControl.IHandler>() && Values.TryGetValue(name, out var si))
                return (int)si < StoreItems().Count ? si : -1;
            if (name == "Text" && Is<ComboBox.IHandler>() && !Values.ContainsKey("Text"))
            {
                var lc = (ListControl)Widget; var items = StoreItems(); int i = (int)Get("SelectedIndex", typeof(int));
                return i >= 0 ? lc.ItemTextBinding?.GetValue(items[i]) ?? "" : "";
            }
            if (Values.TryGetValue(name, out var v)) return v;
            return Default(name, type);
        }

        internal void Set(string name, object value)
        {
            if (Is<NumericStepper.IHandler>())
            {
                if (name == "Value") value = Clamp((double)value);
                if (name == "MinValue" || name == "MaxValue") { Values[name] = value; Set("Value", Get("Value", typeof(double))); return; }
            }
            // Picking a ComboBox item drops the text typed into it, so Text shows the item again.
            if (name == "SelectedIndex" && Is<ComboBox.IHandler>() && (int)value >= 0) Values.Remove("Text");
            if (name == "DataStore")
            {
                Values[name] = value;
                if (Is<ListControl.IHandler>()) Set("SelectedIndex", -1);
                else if (Is<GridView.IHandler>()) SetSelectedRows(new int[0]);
                else if (Is<TreeGridView.IHandler>()) Set("SelectedItem", null);
                return;
            }
            var old = Get(name, value?.GetType() ?? typeof(object));
            Values[name] = value;
            if (Equals(old, value)) return;
            var w = Widget;
            if (w == null) return;
            switch (name)
            {
                case "Text": EtoConsole.Raise(w, "OnTextChanged", EventArgs.Empty); break;
                case "Value": EtoConsole.Raise(w, "OnValueChanged", EventArgs.Empty); break;
                case "SelectedIndex": EtoConsole.Raise(w, "OnSelectedIndexChanged", EventArgs.Empty); break;
                case "Checked":
                    if (Values.TryGetValue("Group", out var g) && Equals(value, true))
                        foreach (var other in (List<RadioButton>)g)
                            if (other != w) ((EtoHandlerProxy)other.Handler).Set("Checked", false);
                    EtoConsole.Raise(w, "OnCheckedChanged", EventArgs.Empty); break;
            }
        }

        double Clamp(double v)
        {
            double min = (double)Get("MinValue", typeof(double)), max = (double)Get("MaxValue", typeof(double));
            int places = (int)Get("DecimalPlaces", typeof(int));
            v = Math.Max(min, Math.Min(max, v));
            return places <= 15 ? Math.Round(v, places, MidpointRounding.AwayFromZero) : v;
        }

        internal List<object> StoreItems() =>
            (Values.TryGetValue("DataStore", out var ds) ? ds as IEnumerable<object> : null)?.ToList() ?? new List<object>();

        internal List<int> Rows() => (Values.TryGetValue("SelectedRows", out var r) ? r as IEnumerable<int> : null)?.ToList() ?? new List<int>();

        internal void SetSelectedRows(IEnumerable<int> rows) => Values["SelectedRows"] = rows.ToList();

        static object Default(string name, Type t)
        {
            if (t == typeof(void)) return null;
            if (t == typeof(bool) || t == typeof(bool?)) return TrueByDefault.Contains(name);
            if (t == typeof(int)) return name == "SelectedIndex" || name == "Width" || name == "Height" ? -1 : 0;
            if (t == typeof(double)) return name == "MaxValue" ? double.MaxValue : name == "MinValue" ? double.MinValue : 0.0;
            if (t == typeof(string)) return name == "Text" ? "" : null;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>)) return Array.CreateInstance(t.GetGenericArguments()[0], 0);
            if (t.IsValueType) return Activator.CreateInstance(t);
            return null;
        }
    }
}
