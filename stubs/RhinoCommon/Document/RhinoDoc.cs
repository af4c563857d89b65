// Stand-in for RhinoCommon's Rhino.RhinoDoc: one model document with its tables, tolerance,
// units and file path. Undo records are accepted and do nothing.
using Rhino.DocObjects.Tables;

namespace Rhino
{
    public sealed class RhinoDoc
    {
        uint _undoSerial;

        // Empty tables; Runtime.DocumentFile fills them in.
        internal RhinoDoc()
        {
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            InstanceDefinitions = new InstanceDefinitionTable();
            DimStyles = new DimStyleTable();
            HatchPatterns = new HatchPatternTable();
            Strings = new StringTable();
            Views = new ViewTable();
        }

        public static RhinoDoc ActiveDoc { get; internal set; }

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public DimStyleTable DimStyles { get; }
        public HatchPatternTable HatchPatterns { get; }
        public StringTable Strings { get; }
        public ViewTable Views { get; }

        public double ModelAbsoluteTolerance { get; set; } = 0.01;
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;
        // The file the document was read from; null for a new document.
        public string Path { get; internal set; }

        public uint BeginUndoRecord(string description) => ++_undoSerial;
        public bool EndUndoRecord(uint undoRecordSerialNumber) => undoRecordSerialNumber != 0 && undoRecordSerialNumber <= _undoSerial;

        // Reads the document file at filePath and makes it the active document; a file that is
        // already the active document is not read again.
        public static RhinoDoc Open(string filePath, out bool wasAlreadyOpen)
        {
            var full = System.IO.Path.GetFullPath(filePath);
            wasAlreadyOpen = ActiveDoc?.Path != null && string.Equals(ActiveDoc.Path, full, System.StringComparison.OrdinalIgnoreCase);
            if (wasAlreadyOpen) return ActiveDoc;
            try { return Runtime.DocumentFile.Open(full); }
            catch (System.Exception ex)
            {
                Runtime.HostIO.WriteLine($"Unable to open {filePath}: {ex.Message}");
                return null;
            }
        }
    }
}
