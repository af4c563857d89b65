// Stands in for RhinoCommon's Rhino.Input (RhinoGet, GetResult) and Rhino.Input.Custom (GetPoint,
// GetObject, GetOption, GetNumber, command-line options, GetPointDrawEventArgs). Every Get prints its
// prompt and takes its answer from HostIO.NextAnswer(): "x,y[,z]" (or "@x,y[,z]" from the base point) a
// point; a number; an option's name ("Name" or "Name=Value"); an object's id or name; "" or "_Enter" =
// Enter; "_Cancel" or the end of input = Escape.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Rhino.Runtime;

namespace Rhino.Input
{
    public enum GetResult { NoResult = 0, Cancel = 1, Nothing = 2, Option = 3, Number = 4, Point = 8, Object = 12, String = 14 }

    public static class RhinoGet
    {
        public static Result GetPoint(string prompt, bool acceptNothing, out Point3d point)
        {
            var gp = new GetPoint();
            gp.SetCommandPrompt(prompt);
            gp.AcceptNothing(acceptNothing);
            gp.Get();
            point = gp.CommandResult() == Result.Success ? gp.Point() : Point3d.Unset;
            return gp.CommandResult();
        }

        public static Result GetOneObject(string prompt, bool acceptNothing, ObjectType filter, out ObjRef rhObject)
        {
            var go = new GetObject { GeometryFilter = filter };
            go.SetCommandPrompt(prompt);
            go.AcceptNothing(acceptNothing);
            go.Get();
            rhObject = go.CommandResult() == Result.Success ? go.Object(0) : null;
            return go.CommandResult();
        }

        public static Result GetMultipleObjects(string prompt, bool acceptNothing, ObjectType filter, out ObjRef[] rhObjects)
        {
            var go = new GetObject { GeometryFilter = filter };
            go.SetCommandPrompt(prompt);
            go.AcceptNothing(acceptNothing);
            go.GetMultiple(1, 0);
            rhObjects = go.CommandResult() == Result.Success ? go.Objects() : null;
            return go.CommandResult();
        }
    }
}

namespace Rhino.Input.Custom
{
    public class OptionToggle
    {
        internal readonly string Off, On;
        public OptionToggle(bool initialValue, string offValue, string onValue) { CurrentValue = initialValue; Off = offValue; On = onValue; }
        public bool CurrentValue { get; set; }
    }

    public class OptionDouble
    {
        internal readonly double Lower = double.MinValue, Upper = double.MaxValue;
        public OptionDouble(double initialValue) { CurrentValue = initialValue; }
        public OptionDouble(double initialValue, double lowerLimit, double upperLimit) : this(initialValue) { Lower = lowerLimit; Upper = upperLimit; }
        public double CurrentValue { get; set; }
    }

    public class CommandLineOption
    {
        internal OptionToggle Toggle;
        internal OptionDouble Double;
        internal string[] List;
        public string EnglishName { get; internal set; }
        public int Index { get; internal set; }
        public int CurrentListOptionIndex { get; internal set; }

        internal string Shown =>
            Toggle != null ? EnglishName + "=" + (Toggle.CurrentValue ? Toggle.On : Toggle.Off)
            : Double != null ? EnglishName + "=" + GetBaseClass.Format(Double.CurrentValue)
            : List != null ? EnglishName + "=" + List[CurrentListOptionIndex]
            : EnglishName;
    }

    /// <summary>What every Get shares: prompt, options, Enter/Escape, the answer read from HostIO.</summary>
    public abstract class GetBaseClass
    {
        readonly List<CommandLineOption> options = new List<CommandLineOption>();
        string prompt = "", defaultString;
        double? defaultNumber;
        bool acceptNothing, acceptNumber, gotDefault;
        internal GetResult result = GetResult.NoResult;
        CommandLineOption option;
        internal Point3d point = Point3d.Unset;
        internal double number = RhinoMath.UnsetValue;

        public void SetCommandPrompt(string prompt) => this.prompt = prompt ?? "";
        public void AcceptNothing(bool enable) => acceptNothing = enable;
        /// <summary>
        /// The acceptZero argument is ignored here, so a typed 0 is taken like any other number; in
        /// RhinoCommon, passing false makes zero an unacceptable answer.
        /// </summary>
        public void AcceptNumber(bool enable, bool acceptZero) => acceptNumber = enable;
        public void SetDefaultString(string defaultValue) => defaultString = defaultValue;
        public void SetDefaultNumber(double defaultNumber) => this.defaultNumber = defaultNumber;
        public bool GotDefault() => gotDefault;

        public int AddOption(string englishOption) => Add(new CommandLineOption { EnglishName = englishOption });
        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue) => Add(new CommandLineOption { EnglishName = englishName, Toggle = toggleValue });
        public int AddOptionDouble(string englishName, ref OptionDouble numberValue) => Add(new CommandLineOption { EnglishName = englishName, Double = numberValue });
        public int AddOptionList(string englishOptionName, IEnumerable<string> listValues, int listCurrentIndex)
        {
            var list = listValues.ToArray();
            return Add(new CommandLineOption { EnglishName = englishOptionName, List = list, CurrentListOptionIndex = Math.Max(0, Math.Min(listCurrentIndex, list.Length - 1)) });
        }
        int Add(CommandLineOption o) { options.Add(o); return o.Index = options.Count; }

        public CommandLineOption Option() => option;
        public int OptionIndex() => option?.Index ?? -1;
        public Point3d Point() => point;
        public double Number() => number;
        public Result CommandResult() =>
            result == GetResult.Cancel || result == GetResult.NoResult ? Commands.Result.Cancel
            : result == GetResult.Nothing ? Commands.Result.Nothing : Commands.Result.Success;

        internal static string Format(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        internal static bool TryNumber(string s, out double v) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        internal static void SayRange(double lower, double upper, string answer) =>
            HostIO.WriteLine("Number between " + Format(lower) + " and " + Format(upper) + " required: " + answer);
        static bool IsCancel(string a) => a == null || a.Equals("_Cancel", StringComparison.OrdinalIgnoreCase);
        static bool IsEnter(string a) => a.Length == 0 || a.Equals("_Enter", StringComparison.OrdinalIgnoreCase);

        string PromptLine()
        {
            var s = prompt;
            if (defaultNumber.HasValue) s += " <" + Format(defaultNumber.Value) + ">";
            else if (defaultString != null) s += " <" + defaultString + ">";
            if (options.Count > 0) s += " ( " + string.Join("  ", options.Select(o => o.Shown)) + " )";
            return s + ":";
        }

        internal const GetResult Again = (GetResult)(-1);

        /// <summary>Prompts until an answer gives a result. word interprets the Get's own answers (null = not
        /// understood, Again = ask again); enter overrides Enter.</summary>
        internal GetResult Run(Func<string, GetResult?> word, Func<GetResult> enter = null)
        {
            gotDefault = false; option = null;
            while (true)
            {
                HostIO.WriteLine(PromptLine());
                var a = HostIO.NextAnswer();
                GetResult? r;
                if (IsCancel(a)) r = GetResult.Cancel;
                else if (IsEnter(a)) r = enter != null ? enter() : Enter();
                else
                {
                    r = PickOption(a) ?? word?.Invoke(a);
                    if (r == null && acceptNumber && TryNumber(a, out var n)) { number = n; r = GetResult.Number; }
                    if (r == null) HostIO.WriteLine("Unknown input: " + a);
                }
                if (r != null && r != Again) return result = r.Value;
            }
        }

        internal GetResult Enter()
        {
            if (defaultNumber.HasValue) { number = defaultNumber.Value; gotDefault = true; return GetResult.Number; }
            if (defaultString != null) { gotDefault = true; return GetResult.String; }
            return acceptNothing ? GetResult.Nothing : GetResult.Cancel;
        }

        // An option's name picks it: a toggle flips (or takes "Name=Value"), a list or number option takes
        // its value after "=" or from the next answer.
        GetResult? PickOption(string a)
        {
            var eq = a.IndexOf('=');
            var name = (eq < 0 ? a : a.Substring(0, eq)).TrimStart('_', '-');
            var value = eq < 0 ? null : a.Substring(eq + 1);
            var o = options.FirstOrDefault(x => string.Equals(x.EnglishName, name, StringComparison.OrdinalIgnoreCase));
            if (o == null) return null;
            option = o;
            if (o.Toggle != null)
            {
                if (value == null) o.Toggle.CurrentValue = !o.Toggle.CurrentValue;
                else if (value.Equals(o.Toggle.On, StringComparison.OrdinalIgnoreCase)) o.Toggle.CurrentValue = true;
                else if (value.Equals(o.Toggle.Off, StringComparison.OrdinalIgnoreCase)) o.Toggle.CurrentValue = false;
                else HostIO.WriteLine("Unknown value: " + value);
                return GetResult.Option;
            }
            if (o.List == null && o.Double == null) return GetResult.Option;
            while (true)
            {
                if (value == null)
                {
                    HostIO.WriteLine(o.List != null
                        ? o.EnglishName + " <" + o.List[o.CurrentListOptionIndex] + "> ( " + string.Join("  ", o.List) + " ):"
                        : o.EnglishName + " <" + Format(o.Double.CurrentValue) + ">:");
                    value = HostIO.NextAnswer();
                }
                if (IsCancel(value)) return GetResult.Cancel;
                if (IsEnter(value)) return GetResult.Option;
                if (o.List != null)
                {
                    var i = Array.FindIndex(o.List, x => x.Equals(value.TrimStart('_'), StringComparison.OrdinalIgnoreCase));
                    if (i < 0 && int.TryParse(value, out var k) && k >= 1 && k <= o.List.Length) i = k - 1; // 1-based position
                    if (i >= 0) { o.CurrentListOptionIndex = i; return GetResult.Option; }
                    HostIO.WriteLine("Unknown value: " + value);
                }
                else if (TryNumber(value, out var d) && d >= o.Double.Lower && d <= o.Double.Upper) { o.Double.CurrentValue = d; return GetResult.Option; }
                else SayRange(o.Double.Lower, o.Double.Upper, value);
                value = null;
            }
        }
    }

    public class GetOption : GetBaseClass
    {
        public GetResult Get() => Run(null);
    }

    public class GetNumber : GetBaseClass
    {
        double lower = double.MinValue, upper = double.MaxValue;
        bool lowerStrict, upperStrict;
        public void SetLowerLimit(double lowerLimit, bool strictlyGreaterThan) { lower = lowerLimit; lowerStrict = strictlyGreaterThan; }
        public void SetUpperLimit(double upperLimit, bool strictlyLessThan) { upper = upperLimit; upperStrict = strictlyLessThan; }

        public GetResult Get() => Run(a =>
        {
            if (!TryNumber(a, out var n)) return null;
            if (n < lower || n > upper || (lowerStrict && n == lower) || (upperStrict && n == upper))
            {
                SayRange(lower, upper, a);
                return Again;
            }
            number = n;
            return GetResult.Number;
        });
    }

    public class GetPointDrawEventArgs : DrawEventArgs
    {
        internal GetPointDrawEventArgs(Point3d p) { CurrentPoint = p; }
        public Point3d CurrentPoint { get; }
    }

    public class GetPoint : GetBaseClass
    {
        Point3d basePoint = Point3d.Unset;
        public event EventHandler<GetPointDrawEventArgs> DynamicDraw;
        public void SetBasePoint(Point3d basePoint, bool showDistanceInStatusBar) => this.basePoint = basePoint;
        /// <summary>
        /// Draws nothing and keeps no state here; in Rhino it shows a rubber-band line from
        /// startPoint to the cursor while the point is being picked.
        /// </summary>
        public void DrawLineFromPoint(Point3d startPoint, bool showDistanceInStatusBar) { }

        public GetResult Get() => Run(a =>
        {
            var rel = a.StartsWith("@");
            var parts = a.TrimStart('@').Split(',');
            if (parts.Length < 2 || parts.Length > 3) return null;
            var c = new double[3];
            for (int i = 0; i < parts.Length; i++) if (!TryNumber(parts[i].Trim(), out c[i])) return null;
            point = new Point3d(c[0], c[1], c[2]);
            if (rel && basePoint.IsValid) point = new Point3d(basePoint.X + c[0], basePoint.Y + c[1], basePoint.Z + c[2]);
            // DynamicDraw runs once here, with the final typed point, after the answer is
            // accepted; in Rhino it runs again and again as the cursor moves, before any point is
            // picked.
            DynamicDraw?.Invoke(this, new GetPointDrawEventArgs(point));
            return GetResult.Point;
        });
    }

    public delegate bool GetObjectGeometryFilter(RhinoObject rhObject, GeometryBase geometry, ComponentIndex componentIndex);

    public class GetObject : GetBaseClass
    {
        readonly List<ObjRef> picked = new List<ObjRef>();
        GetObjectGeometryFilter custom;

        public ObjectType GeometryFilter { get; set; }
        /// <summary>
        /// SubObjectSelect and GroupSelect are stored but never read in this stub, so each pick is
        /// a whole single object; in Rhino, GroupSelect set to true makes picking one member of a
        /// group pick the whole group.
        /// </summary>
        public bool SubObjectSelect { get; set; } = true;
        public bool GroupSelect { get; set; }
        bool preSelect = true, ignoreUnacceptable = true;
        public void EnablePreSelect(bool enable, bool ignoreUnacceptablePreselectedObjects) { preSelect = enable; ignoreUnacceptable = ignoreUnacceptablePreselectedObjects; }
        /// <summary>
        /// These three do nothing here. In Rhino, EnableClearObjectsOnEntry and
        /// EnableUnselectObjectsOnExit decide whether the selection is cleared when the Get starts
        /// and ends, and EnablePostSelect(false) stops the prompt so that only pre-selected objects
        /// count. This stub always prompts when pre-selection gives no result and never changes the
        /// selection.
        /// </summary>
        public void EnableClearObjectsOnEntry(bool enable) { }
        public void EnableUnselectObjectsOnExit(bool enable) { }
        public void EnablePostSelect(bool enable) { }
        public void SetCustomGeometryFilter(GetObjectGeometryFilter filter) => custom = filter;

        public int ObjectCount => picked.Count;
        public ObjRef Object(int index) => index >= 0 && index < picked.Count ? picked[index] : null;
        public ObjRef[] Objects() => picked.ToArray();

        public GetResult Get()
        {
            picked.Clear();
            return PreSelected(1) ?? Run(a => Pick(a, false));
        }

        /// <summary>Takes picks until Enter (or until maximumNumber when it is above 0).</summary>
        public GetResult GetMultiple(int minimumNumber, int maximumNumber)
        {
            picked.Clear();
            return PreSelected(maximumNumber) ?? Run(a =>
            {
                var r = Pick(a, true);
                return r == GetResult.Object && (maximumNumber <= 0 || picked.Count < maximumNumber) ? Again : r;
            }, () =>
            {
                if (picked.Count == 0) return Enter();
                if (picked.Count >= minimumNumber) return GetResult.Object;
                HostIO.WriteLine("Select at least " + minimumNumber + " objects.");
                return Again;
            });
        }

        /// <summary>Whether an object passes the geometry filter and the custom filter.</summary>
        bool Accepts(RhinoObject o) =>
            (o.ObjectType & (GeometryFilter == 0 ? ObjectType.AnyObject : GeometryFilter)) != 0
            && (custom == null || custom(o, o.Geometry, ComponentIndex.Unset));

        // Pre-selection, as in Rhino (on unless EnablePreSelect(false, …)): objects already selected in the
        // document that pass the filters are taken without a prompt; a single Get takes exactly one.
        GetResult? PreSelected(int maximumNumber)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (!preSelect || doc == null) return null;
            var sel = doc.Objects.GetObjectList(ObjectType.AnyObject).Where(o => o.IsSelected(false) != 0).ToList();
            var ok = sel.Where(Accepts).ToList();
            if (ok.Count == 0 || (!ignoreUnacceptable && ok.Count < sel.Count) || (maximumNumber == 1 && ok.Count > 1)) return null;
            foreach (var o in maximumNumber > 0 ? ok.Take(maximumNumber) : ok) picked.Add(new ObjRef(doc, o.Id));
            return result = GetResult.Object;
        }

        // An id or a name picks objects of the active document that pass the filters (a name picks every
        // object of that name when several may be chosen).
        GetResult? Pick(string a, bool many)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc == null) return null;
            var isId = Guid.TryParse(a, out var id);
            var all = doc.Objects.GetObjectList(ObjectType.AnyObject).Where(o => isId ? o.Id == id : o.Attributes.Name == a).ToList();
            if (all.Count == 0) return null;
            var ok = all.Where(Accepts).ToList();
            if (ok.Count == 0) { HostIO.WriteLine("Not a valid object for this prompt: " + a); return Again; }
            foreach (var o in many ? ok : ok.Take(1))
                if (!picked.Any(p => p.ObjectId == o.Id)) picked.Add(new ObjRef(doc, o.Id));
            return GetResult.Object;
        }
    }
}
