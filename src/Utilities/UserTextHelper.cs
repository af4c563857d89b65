/*
 * Reads and writes an object's user text, its string key/value attributes. The writers change a
 * duplicate of the object's attributes and commit it with ModifyAttributes, quietly.
 * SetLengthMeter differs: it only fills in an attributes object the caller supplies.
 */
using Rhino;
using Rhino.Geometry;
using Rhino.DocObjects;
using System.Collections.Generic;

namespace MIVENIX.Utilities
{
    public static class UserTextHelper
    {
        // オブジェクトの全ユーザーテキストを取得
        public static Dictionary<string, string> GetUserTexts(RhinoObject obj)
        {
            var result = new Dictionary<string, string>();
            // A null object or null attributes gives an empty dictionary, never null.
            if (obj?.Attributes == null) return result;

            foreach (var key in obj.Attributes.GetUserStrings().AllKeys)
            {
                // Keys that are null or empty are skipped. Each value is read again by key through
                // GetUserString.
                if (!string.IsNullOrEmpty(key))
                    result[key] = obj.Attributes.GetUserString(key);
            }
            return result;
        }

        // 指定キーでユーザーテキストを設定（上書き可能）
        public static void SetUserText(RhinoObject obj, string key, string value)
        {
            // A null object, an object with no document or a null key makes this a silent no-op.
            if (obj == null || obj.Document == null || key == null) return;

            ObjectAttributes attr = obj.Attributes.Duplicate();
            attr.SetUserString(key, value);
            obj.Document.Objects.ModifyAttributes(obj, attr, true);
        }

        // 指定キーのユーザーテキストを取得（ない場合はnull）
        public static string GetUserText(RhinoObject obj, string key)
        {
            return obj?.Attributes?.GetUserString(key);
        }

        // 任意オブジェクト間でユーザーテキストをコピー
        public static void CopyUserText(RhinoObject fromObj, RhinoObject toObj)
        {
            if (fromObj?.Attributes == null || toObj?.Attributes == null || toObj.Document == null) return;

            var fromTexts = GetUserTexts(fromObj);
            var attr = toObj.Attributes.Duplicate();

            // Copying merges the texts. Target keys missing from the source are kept, and shared
            // keys take the source's values.
            foreach (var kv in fromTexts)
            {
                attr.SetUserString(kv.Key, kv.Value);
            }

            toObj.Document.Objects.ModifyAttributes(toObj, attr, true);
        }

        // カーブの長さをメートル単位で計測し、Length(m)を上書き設定
        public static void SetLengthMeter(ObjectAttributes attr, Curve curve)
        {
            // Nothing is committed here. The caller must apply attr to an object for the value to
            // be stored.
            if (attr == null || curve == null) return;

            // The length is converted from the active document's model units to metres. Three
            // decimals are written with a decimal point, for example 2.5 becomes "2.500".
            double lengthMeters = curve.GetLength() * RhinoMath.UnitScale(RhinoDoc.ActiveDoc.ModelUnitSystem, UnitSystem.Meters);
            // Any earlier "Length(m)" value in attr is overwritten.
            attr.SetUserString("Length(m)", lengthMeters.ToString("F3", System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
