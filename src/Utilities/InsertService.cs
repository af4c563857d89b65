/*
 * Adds block instances to the document given at construction, either from a transform or from a
 * target plane. The plane overload maps world XY onto the plane, origin to origin and axis to
 * axis, and passes the result to the transform overload. That overload returns the new object's
 * Guid.
 */
using System;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace MIVENIX.Utilities
{

    /// <summary>  ───────────────────────────────────────────
     ///   ブロック挿入を担当する Service 層。
     ///   UI から渡された挿入点情報で Instance を生成する。
     ///  ─────────────────────────────────────────── </summary>

    public class InsertService
    {
        private readonly RhinoDoc _doc;

        public InsertService(RhinoDoc doc)
        {
            _doc = doc;
        }
        /// プレーンとブロック定義からインスタンス挿入（暗黙のTransform変換）
        public Guid InsertInstance(InstanceDefinition idef, Plane targetPlane)
        {
            Transform xform = Transform.PlaneToPlane(Plane.WorldXY, targetPlane);
            return InsertInstance(idef, xform);
        }

        /// 変換行列からインスタンス挿入（共通処理）
        public Guid InsertInstance(InstanceDefinition idef, Transform xform)
        {
            // A null definition, or one with a negative index, adds nothing and returns
            // Guid.Empty.
            if (idef == null || idef.Index < 0) return Guid.Empty;
            return _doc.Objects.AddInstanceObject(idef.Index, xform);
        }
    }
}
