// Stand-in infrastructure, not part of RhinoCommon's API: where the host's typed lines come from and
// where printed lines go. The host and the tests set In and Out; the command line, prompts and
// dialogs all read and write through here.
using System;
using System.Collections.Generic;
using System.IO;

namespace Rhino.Runtime
{
    public static class HostIO
    {
        public static TextReader In { get; set; } = Console.In;
        public static TextWriter Out { get; set; } = Console.Out;

        static readonly Queue<string> macroWords = new Queue<string>();

        /// <summary>Words of the running macro (RhinoApp.RunScript), answered before typed lines.</summary>
        internal static void PushMacroWords(IEnumerable<string> words)
        {
            foreach (var w in words) macroWords.Enqueue(w);
        }

        internal static void ClearMacroWords() => macroWords.Clear();

        /// <summary>The next answer to a command-line prompt: the next macro word, else the next typed line. null = end of input.</summary>
        internal static string NextAnswer()
        {
            if (macroWords.Count > 0) return macroWords.Dequeue();
            return ReadLine();
        }

        /// <summary>The next typed line, trimmed; null at the end of input.</summary>
        public static string ReadLine()
        {
            var line = In.ReadLine();
            return line?.Trim();
        }

        public static void WriteLine(string text) => Out.WriteLine(text);
    }
}
