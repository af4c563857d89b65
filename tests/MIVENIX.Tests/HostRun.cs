using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MIVENIX.Tests
{
    /// <summary>Starts the plug-in once as the host does, and feeds typed lines to it as the host does.</summary>
    internal static class HostRun
    {
        static bool loaded;
        static readonly List<string> temps = new List<string>();

        public static RhinoDoc NewDoc()
        {
            Load();
            return DocumentFile.New();
        }

        public static RhinoDoc OpenDoc(string json)
        {
            var path = TempPath("mivenix-test-", ".json");
            File.WriteAllText(path, json);
            return OpenFile(path);
        }

        public static RhinoDoc OpenFile(string path)
        {
            Load();
            return DocumentFile.Open(path);
        }

        /// <summary>A new path in the temp folder (file or folder); <see cref="DeleteTemps"/> removes what was made there.</summary>
        public static string TempPath(string prefix, string ext = "")
        {
            var path = Path.Combine(Path.GetTempPath(), prefix + System.Guid.NewGuid().ToString("N") + ext);
            temps.Add(path);
            return path;
        }

        /// <summary>Called by each test class's Dispose, that is after each of its tests.</summary>
        public static void DeleteTemps()
        {
            foreach (var path in temps)
                if (Directory.Exists(path)) Directory.Delete(path, true);
                else if (File.Exists(path)) File.Delete(path);
            temps.Clear();
        }

        static void Load()
        {
            if (loaded) return;
            loaded = true;
            HostIO.Out = new StringWriter();
            Host.LoadPlugIn(typeof(MIVENIXPlugin).Assembly);
        }

        /// <summary>Runs the typed lines through the host's command line; returns everything printed.</summary>
        public static string Run(params string[] lines)
        {
            Load();
            var output = new StringWriter();
            HostIO.Out = output;
            HostIO.In = new StringReader(string.Join("\n", lines) + "\n");
            string line;
            while ((line = HostIO.ReadLine()) != null) Host.RunLine(line);
            return output.ToString();
        }

        public static RhinoObject[] OnLayer(RhinoDoc doc, string fullPath) =>
            doc.Objects.FindByLayer(doc.Layers[doc.Layers.FindByFullPath(fullPath, -1)]);

        public static Curve[] Curves(RhinoDoc doc, string layer) => OnLayer(doc, layer).Select(o => (Curve)o.Geometry).ToArray();

        public static RhinoObject Named(RhinoDoc doc, string name) => doc.Objects.First(o => o.Attributes.Name == name);
    }
}
