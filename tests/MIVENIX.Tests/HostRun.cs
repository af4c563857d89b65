using System.IO;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Runtime;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MIVENIX.Tests
{
    /// <summary>Starts the plug-in once as the host does, and feeds typed lines to it as the host does.</summary>
    internal static class HostRun
    {
        static bool loaded;

        public static RhinoDoc NewDoc()
        {
            Load();
            return DocumentFile.New();
        }

        public static RhinoDoc OpenDoc(string json)
        {
            Load();
            var path = Path.Combine(Path.GetTempPath(), "mivenix-test-" + System.Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, json);
            return DocumentFile.Open(path);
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

        public static RhinoObject[] OnLayer(RhinoDoc doc, string fullPath)
        {
            int index = doc.Layers.FindByFullPath(fullPath, -1);
            return index < 0 ? new RhinoObject[0] : doc.Objects.Where(o => o.Attributes.LayerIndex == index).ToArray();
        }
    }
}
