/*
 * Lets the user flip curve directions by clicking. A point-picking loop draws every candidate
 * curve in grey with yellow arrows for its current direction, and it reverses the curve nearest
 * each click when the click is close enough. The curves are reversed in place inside the caller's
 * list. Cancelling does not undo reversals already made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Drawing;

namespace MIVENIX.Utilities
{
    public static class DirectionHelper
    {
        public static int ReverseCurvesInteractive(List<Curve> curves)
        {
            var doc = RhinoDoc.ActiveDoc;
            // The document's absolute tolerance sets the click distance limit below, so an active
            // document is needed.
            var tol = doc.ModelAbsoluteTolerance;
            int reversed = 0;
            bool done = false;

            while (true)
            {
                // A new GetPoint is built on every pass, and the arrows are recomputed from the
                // curves on each dynamic redraw, so a reversal shows as soon as the view updates.
                var getPt = new GetPoint();
                getPt.SetCommandPrompt("方向を反転するカーブをクリック (Enter: 次へ / Esc: キャンセル)");
                // Without this setting, Enter would not return GetResult.Nothing, and the loop
                // could only end by cancelling.
                getPt.AcceptNothing(true);

                getPt.DynamicDraw += (s, e) =>
                {
                    // 全候補をグレーで描き、黄色の矢印を表示
                    foreach (var c in curves)
                    {
                        e.Display.DrawCurve(c, Color.LightGray, 2);

                        foreach (var (start, mid) in GetArrowPoints(c))
                        {
                            e.Display.DrawArrow(new Line(start, mid), Color.Yellow, 25, 25);
                        }
                    }
                };

                var res = getPt.Get();

                // Pressing Enter ends normally and returns the count of reversed curves; Esc
                // returns -1.
                if (res == GetResult.Nothing)
                {
                    done = true;
                    break;
                }

                if (res == GetResult.Cancel)
                {
                    break;
                }

                if (res == GetResult.Point)
                {
                    var pt = getPt.Point();

                    // Squared distances avoid square roots. A curve whose ClosestPoint call fails
                    // is left out of the search.
                    double minSq = double.MaxValue;
                    int minIdx = -1;
                    for (int j = 0; j < curves.Count; j++)
                    {
                        if (curves[j].ClosestPoint(pt, out double t))
                        {
                            var near = curves[j].PointAt(t);
                            double sq = pt.DistanceToSquared(near);
                            if (sq < minSq)
                            {
                                minSq = sq;
                                minIdx = j;
                            }
                        }
                    }

                    if (minIdx >= 0)
                    {
                        // The limit is a squared distance. With a tolerance of 0.01, the limit is
                        // 0.0025, so a click must fall within 5 × 0.01 = 0.05 units of the curve.
                        // Farther clicks do nothing.
                        if (minSq <= tol * tol * 25)
                        {
                            // Clicking the same curve again flips it back, and each click counts,
                            // so two clicks on one curve add 2 to the total.
                            curves[minIdx].Reverse();
                            reversed++;
                            doc.Views.Redraw();
                        }
                    }
                }
            }

            return done ? reversed : -1;
        }

        // 方向表示用の矢印の2点を取得
        private static IEnumerable<(Point3d, Point3d)> GetArrowPoints(Curve c)
        {
            // 1.) Polylineだったら start→2nd でチェック
            if (c.TryGetPolyline(out var pl) && pl.Count >= 2)
            {
                yield return (pl[0], pl[1]); // 始点〜次点

                // 中間と終点同士も追加
                if (pl.Count > 3)
                {
                    // The middle pair is added only for more than three points. With five points,
                    // (5 − 1) / 2 = 2 gives the segment from index 2 to 3. With two points, the
                    // start pair and end pair below are the same segment.
                    yield return (pl[(pl.Count - 1) / 2],
                                  pl[(pl.Count - 1) / 2 + 1]); // 中間風

                }

                yield return (pl[pl.Count - 2], pl[pl.Count - 1]); // 終点手前 → 終点
            }
            else
            {
                // 2.) NURBSなど：長さ5ごとに分割した点を使う
                Point3d[] pts;
                // Points are spaced 5 model units apart. If the division gives fewer than two
                // points, the start-to-end fallback below is used.
                c.DivideByLength(5.0, includeEnds: true, out pts);
                if (pts != null && pts.Length >= 2)
                {
                    yield return (pts[0], pts[1]); // 始点
                    if (pts.Length > 3)
                    {
                        yield return (pts[(pts.Length - 1) / 2], pts[(pts.Length - 1) / 2 + 1]); // 中間

                    }
                    yield return (pts[pts.Length - 2], pts[pts.Length - 1]); // 終点
                }
                else
                {
                    // For a closed curve, the start and end coincide, so this arrow has zero
                    // length.
                    yield return (c.PointAtStart, c.PointAtEnd); // 最終手段
                }
            }
        }


    }
}
