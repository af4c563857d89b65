/*
 * Parses numbers with the invariant culture, so "1.5" is read the same way whatever the machine's
 * regional settings.
 */
using Rhino.DocObjects;
using System.Globalization;

namespace MIVENIX.Utilities
{
    public static class ParseHelper
    {
        // 文字列からdoubleを取得する：解析失敗時や正の値でない場合はデフォルトを返す
        public static double SafeParse(string s, double defaultValue = 0.0)
        {
            // Zero, negative values and unparsable text all give defaultValue. For example, "0"
            // and "-2" give the default, while "3.5" gives 3.5.
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0
                   ? v : defaultValue;
        }

        // ユーザーテキストから安全に double を値を取得する
        public static bool TryGetDoubleAttr(ObjectAttributes attr, string key, out double value)
        {
            value = 0;
            // A missing key gives a null string, so the parse fails, this returns false and value
            // stays 0.
            return double.TryParse(attr.GetUserString(key), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
