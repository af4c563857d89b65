// Stands in for RhinoCommon's Rhino.RhinoApp (command-line output, RunScript, UI-thread calls) and adds
// the stand-in hook Rhino.Runtime.Host, which plays Rhino's part in loading a plug-in and reading the
// command line. All text goes through Rhino.Runtime.HostIO.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.Runtime;

namespace Rhino
{
    public static class RhinoApp
    {
        static int depth;

        public static void WriteLine(string message) => HostIO.WriteLine(message);

        /// <summary>Runs a macro: the first word names a command, the other words answer its prompts.</summary>
        public static bool RunScript(string script, bool echo)
        {
            var words = Words(script);
            if (words.Count == 0) return false;
            if (echo) HostIO.WriteLine("Command: " + script.Trim());
            var name = words[0].TrimStart('_', '-', '!');
            if (name.Length == 0) return true;
            if (!Host.Commands.TryGetValue(name, out var cmd))
            {
                HostIO.WriteLine("Unknown command: " + name);
                return false;
            }
            depth++;
            HostIO.PushMacroWords(words.Skip(1));
            try { cmd.Run(RhinoDoc.ActiveDoc, RunMode.Interactive); }
            catch (Exception ex) { HostIO.WriteLine("Command " + cmd.EnglishName + " failed: " + ex); }
            finally { if (--depth == 0) HostIO.ClearMacroWords(); }
            return true;
        }

        // Splits a macro at white space; "double quotes" keep a word with spaces together.
        static List<string> Words(string script)
        {
            var words = new List<string>();
            var w = new StringBuilder();
            bool quoted = false, any = false;
            foreach (var ch in script ?? "")
            {
                if (ch == '"') { quoted = !quoted; any = true; }
                else if (char.IsWhiteSpace(ch) && !quoted)
                {
                    if (any) words.Add(w.ToString());
                    w.Clear(); any = false;
                }
                else { w.Append(ch); any = true; }
            }
            if (any) words.Add(w.ToString());
            return words;
        }

        public static void Wait() { }
        public static void SetFocusToMainWindow() { }
        public static void InvokeOnUiThread(Delegate method, params object[] args) => method.DynamicInvoke(args);
    }
}

namespace Rhino.Runtime
{
    /// <summary>Stand-in hook (not RhinoCommon API): loads a plug-in and runs typed top-level lines.</summary>
    public static class Host
    {
        internal static readonly Dictionary<string, Command> Commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

        public static void LoadPlugIn(Assembly asm)
        {
            Rhino.UI.HeadlessEtoPlatform.Initialize();
            Type[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
            var plugInType = types.FirstOrDefault(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract);
            if (plugInType != null)
            {
                var plugIn = (PlugIn)Activator.CreateInstance(plugInType, true);
                string error = "";
                LoadReturnCode rc;
                try { rc = plugIn.Load(ref error); }
                catch (Exception ex) { rc = LoadReturnCode.ErrorNoDialog; error = ex.ToString(); }
                if (rc != LoadReturnCode.Success)
                {
                    HostIO.WriteLine(string.IsNullOrEmpty(error) ? "Unable to load " + plugInType.Name : error);
                    return;
                }
            }
            foreach (var t in types.Where(t => typeof(Command).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var cmd = (Command)Activator.CreateInstance(t, true);
                Commands[cmd.EnglishName] = cmd;
            }
        }

        /// <summary>One line typed at Rhino's command prompt (or for an open non-modal window).</summary>
        public static void RunLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return;
            if (Rhino.UI.HeadlessEtoPlatform.TryHandleLine(line)) return;
            RhinoApp.RunScript(line, true);
        }
    }
}
