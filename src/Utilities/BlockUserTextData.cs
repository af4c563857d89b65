/*
 * A plain container that pairs a picked block's object reference and base point with its user text
 * and a numeric ID.
 */
using System.Collections.Generic;
using Rhino.Geometry;
using Rhino.DocObjects;

namespace MIVENIX.Utilities
{
    public class BlockUserTextData
    {
        public int ID;
        public Point3d BasePoint;
        public Dictionary<string, string> UserTexts;
        public ObjRef ObjRef;
    }
}
