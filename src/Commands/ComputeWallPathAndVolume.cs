#if WINDOWS_EXCLUDE_PROJECT
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using MIVENIX.UI;

namespace MIVENIX.Commands
{
    public class ComputeWallPathAndVolume : Command
    {
        public override string EnglishName => "mivenixComputeWallPathAndVolume";

        // 入力デフォルト値
        private const double DEFAULT_NOZZLE_DIA_MM = 40.0;
        private const double DEFAULT_LAYER_HEIGHT_MM = 20.0;
        private const double DEFAULT_UNIT_PRICE_YEN = 0.0;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // 選択（ブロックインスタンスだけ）
            var go = new GetObject();
            go.SetCommandPrompt("土壁ブロック（3DPwall_で始まる）を選択してください（複数可）");
            go.GeometryFilter = ObjectType.InstanceReference;
            go.GroupSelect = true;
            go.SubObjectSelect = false;
            go.GetMultiple(1, 0);
            if (go.CommandResult() != Result.Success)
                return go.CommandResult();

            // 対象：'3DPwall_' で始まるもの
            var wallInstances = new List<InstanceObject>();
            for (int i = 0; i < go.ObjectCount; i++)
            {
                var obj = go.Object(i).Object() as InstanceObject;
                if (obj == null) continue;
                var defName = obj.InstanceDefinition?.Name ?? "";
                if (defName.StartsWith("3DPwall_", StringComparison.OrdinalIgnoreCase))
                    wallInstances.Add(obj);
            }

            if (wallInstances.Count == 0)
            {
                RhinoApp.WriteLine("⚠️ '3DPwall_' で始まるブロックが選択されていません。");
                return Result.Nothing;
            }

            // 高さ属性の集計
            var inputs = new List<BlockCalcInput>();

            var toMeter = RhinoMath.UnitScale(doc.ModelUnitSystem, UnitSystem.Meters);
            var tol = doc.ModelAbsoluteTolerance;

            // インナー/アウターのパス長も集計して、C# 側で m に変換して渡す
            foreach (var inst in wallInstances)
            {
                // この壁ブロック内の「パス」レイヤのカーブを再帰的に収集し，深さで インナー/アウターに振り分ける
                var innerCurves = new List<Curve>();
                var outerCurves = new List<Curve>();
                CollectPathCurvesRecursive(doc, inst, Transform.Identity, 0, innerCurves, outerCurves);

                double innerLenM = innerCurves.Sum(c => SafeCurveLength(c) * toMeter);
                double outerLenM = outerCurves.Sum(c => SafeCurveLength(c) * toMeter);

                // 高さ属性
                var attr = inst.Attributes;
                double innerH = ReadFirstAvailableUserNumber(attr, KEY_INNER_H);
                double outerH = ReadFirstAvailableUserNumber(attr, KEY_OUTER_H);

                // 断熱充填範囲：深さ0のみ（ブロック直下）かつ(「断熱充填範囲」)を含む
                var capCurves = CollectDepth0CurvesByLayerContains(doc, inst, "断熱充填範囲");
                double insulAreaM2 = ComputeClosedPlanarAreaM2(capCurves, tol, toMeter);

                inputs.Add(new BlockCalcInput
                {
                    InnerBaseLenM = innerLenM,
                    OuterBaseLenM = outerLenM,
                    InnerH_mm = innerH,
                    OuterH_mm = outerH,
                    InsulAreaM2 = insulAreaM2
                });
            }

            // 何も長さが拾えなかったら注意
            if (!inputs.Any(b => b.InnerBaseLenM > RhinoMath.ZeroTolerance || b.OuterBaseLenM > RhinoMath.ZeroTolerance))
            {
                RhinoApp.WriteLine("⚠️ レイヤー名に『パス』を含むカーブが見つかりませんでした。");
                return Result.Nothing;
            }

            // 数値入力ダイアログ → 単価×体積２種を表示
            var dlg = new PrinterAndResultDialog(
                defaultNozzleDiaMM: DEFAULT_NOZZLE_DIA_MM,
                defaultLayerHeightMM: DEFAULT_LAYER_HEIGHT_MM,
                defaultUnitPriceYen: DEFAULT_UNIT_PRICE_YEN,
                blocks: inputs
            );

            var res = dlg.ShowModal(RhinoEtoApp.MainWindow);
            if (res != Eto.Forms.DialogResult.Ok)
                return Result.Cancel;

            RhinoApp.WriteLine("=== 3DP 壁パス集計結果 ===");
            RhinoApp.WriteLine($"インナー総延長: {dlg.TotalInnerLenM:F3} m");
            RhinoApp.WriteLine($"アウター総延長: {dlg.TotalOuterLenM:F3} m");
            RhinoApp.WriteLine($"パス全長      : {dlg.TotalLenM:F3} m");
            RhinoApp.WriteLine($"体積          : {dlg.VolumeM3:F6} m³");
            RhinoApp.WriteLine($"金額          : {Math.Round(dlg.CostYen):N0} 円");
            RhinoApp.WriteLine($"断熱材体積    : {dlg.InsulationVolumeM3:F6} m³");

            return Result.Success;
        }

        // ---------- 内部ヘルパー ----------

        static double SafeCurveLength(Curve c)
        {
            return c == null ? 0.0 : c.GetLength();
        }

        static readonly string[] KEY_INNER_H = new[] { "InnerWallHeight", "InnerH", "InnerHeight" };
        static readonly string[] KEY_OUTER_H = new[] { "OuterWallHeight", "OuterH", "OuterHeight" };

        static double ReadFirstAvailableUserNumber(ObjectAttributes attr, string[] keys)
        {
            foreach (var k in keys)
            {
                var s = attr.GetUserString(k);
                if (string.IsNullOrWhiteSpace(s)) continue;
                if (TryParseDoubleFlexibleMM(s, out var mm)) return mm;
            }
            return 0.0;
        }

        static bool TryParseDoubleFlexibleMM(string s, out double val)
        {
            if (s == null) { val = 0.0; return false; }

            var t = s.Trim();
            t = t.Replace("ｍｍ", "mm").Replace("ＭＭ", "mm");
            t = t.Replace("ｍ", "m").Replace("Ｍ", "m");
            t = t.Replace("cm", "*10").Replace("ＣＭ", "*10").Replace("Ｃm", "*10").Replace("cｍ", "*10"); // cm→mm
            t = t.Replace("mm", "").Replace("MM", "");
            t = t.Replace("m", "*1000"); // m→mm
            t = t.Trim();

            try
            {
                if (t.Contains("*"))
                {
                    var parts = t.Split('*');
                    double prod = 1.0;
                    foreach (var p in parts)
                    {
                        if (double.TryParse(p, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var v) ||
                            double.TryParse(p, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out v))
                        {
                            prod *= v;
                        }
                        else { val = 0; return false; }
                    }
                    val = prod; return true;
                }
            }
            catch { /* ignore */ }

            if (double.TryParse(t, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out val)) return true;
            if (double.TryParse(t, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out val)) return true;
            return false;
        }

        /// <summary>
        /// インスタンス直下（depth==0）のカーブで、レイヤーフルパスに keyword を含むものを、ワールド座標へ変換して返す。
        /// keyword は "断熱充填範囲" を想定（大文字小文字は無視）。
        /// </summary>
        static List<Curve> CollectDepth0CurvesByLayerContains(RhinoDoc doc, InstanceObject inst, string keyword)
        {
            var list = new List<Curve>();
            var xform = inst.InstanceXform;

            var idef = inst.InstanceDefinition;
            if (idef == null) return list;

            // Depth 0 のみ列挙（ブロック直下のオブジェクト）
            foreach (var ro in idef.GetObjects()) // RhinoObject[]
            {
                if (ro is CurveObject co)
                {
                    var layerFull = doc.Layers[co.Attributes.LayerIndex].FullPath ?? "";
                    if (layerFull.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) < 0) continue;

                    var crv = co.CurveGeometry.DuplicateCurve();
                    if (crv == null) continue;

                    crv.Transform(xform); // ワールド座標へ
                    list.Add(crv);
                }
            }
            return list;
        }

        /// <summary>
        /// 閉じた平面カーブを Breps に変換し，総面積(㎡)を返す。
        /// - 非閉 or 非平面はスキップ
        /// - tol はモデル公差を使用
        /// </summary>
        static double ComputeClosedPlanarAreaM2(IEnumerable<Curve> curves, double tol, double toMeter)
        {
            if (curves == null) return 0.0;

            double areaModelUnits2 = 0.0;

            foreach (var c in curves)
            {
                if (c == null) continue;

                var crv = c.DuplicateCurve();
                if (crv == null) continue;
                if (!crv.IsClosed) continue;
                if (!crv.TryGetPlane(out var pln, tol)) continue; // 平面でなければ除外

                var breps = Brep.CreatePlanarBreps(crv, tol);
                if (breps == null) continue;

                foreach (var b in breps)
                {
                    var amp = AreaMassProperties.Compute(b);
                    if (amp != null) areaModelUnits2 += amp.Area;
                }
            }

            // 体積計算の toMeter を面にも流用（包み側で m² に変換）
            return areaModelUnits2 * toMeter * toMeter;
        }

        // 再帰走査：深さを保持しつつ、親の変換を合成して world 座標へ変換
        static void CollectPathCurvesRecursive(
            RhinoDoc doc,
            InstanceObject inst,
            Transform parentXf,
            int depth,
            List<Curve> innerOut,
            List<Curve> outerOut)
        {
            // このインスタンスの world 変換
            var nextXf = parentXf * inst.InstanceXform;

            var idef = inst.InstanceDefinition;
            if (idef == null) return;

            foreach (var ro in idef.GetObjects()) // RhinoObject[]
            {
                switch (ro)
                {
                    case InstanceObject child: // ネスト
                        CollectPathCurvesRecursive(doc, child, nextXf, depth + 1, innerOut, outerOut);
                        break;

                    case CurveObject co:
                        {
                            // レイヤーフルパスに "パス" を含むものだけ
                            var layerFull = doc.Layers[co.Attributes.LayerIndex].FullPath ?? "";
                            if (layerFull.IndexOf("パス", StringComparison.OrdinalIgnoreCase) < 0)
                                break;

                            var crv = co.CurveGeometry.DuplicateCurve();
                            if (crv == null) break;

                            crv.Transform(nextXf); // world へ

                            if (depth == 0)
                                innerOut.Add(crv);
                            else
                                outerOut.Add(crv);

                            break;
                        }
                }
            }
        }

        public struct BlockCalcInput
        {
            public double InnerBaseLenM;   // m
            public double OuterBaseLenM;   // m
            public double InnerH_mm;       // mm
            public double OuterH_mm;       // mm
            public double InsulAreaM2;     // m²
        }
    }
}
#endif
