// The short host program: plays Rhino's part. Loads the MIVENIX plug-in, opens a JSON document (or an
// empty one), passes each typed line of standard input to the command line, saves with --save.
// Usage: RhinoHost.exe [document.json] [--save out.json]
using System;
using System.IO;
using System.Reflection;
using System.Text;
using Rhino;
using Rhino.Runtime;

static class Program
{
    static int Main(string[] args)
    {
        string open = null, save = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--save" && i + 1 < args.Length) save = args[++i];
            else open = args[i];
        }

        var utf8 = new UTF8Encoding(false);
        try { Console.OutputEncoding = utf8; } catch (Exception) { }
        var output = new StreamWriter(Console.OpenStandardOutput(), utf8) { AutoFlush = true };
        Console.SetOut(output);
        HostIO.Out = output;
        HostIO.In = new StreamReader(Console.OpenStandardInput(), utf8);

        try { if (open != null) DocumentFile.Open(open); else DocumentFile.New(); }
        catch (Exception ex) { HostIO.WriteLine("Cannot open " + open + ": " + ex.Message); return 1; }
        var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        Host.LoadPlugIn(Assembly.LoadFrom(Path.Combine(dir, "MIVENIX.dll")));

        string line;
        while ((line = HostIO.ReadLine()) != null) Host.RunLine(line);

        if (save != null) DocumentFile.Save(RhinoDoc.ActiveDoc, save);
        return 0;
    }
}
