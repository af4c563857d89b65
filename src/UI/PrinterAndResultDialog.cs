// PrinterAndResultDialog.cs
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;

namespace MIVENIX.UI
{
    /// <summary>
    /// This modal dialog takes printer settings and per-block heights and lengths, and shows the
    /// print path length, material volume, cost and insulation volume. The callers read the results
    /// from its properties after it closes.
    /// </summary>
    public class PrinterAndResultDialog : Dialog<DialogResult>
    {
        private readonly List<MIVENIX.Commands.ComputeWallPathAndVolume.BlockCalcInput> blocks;

        private readonly NumericStepper nozzleBox;
        private readonly NumericStepper layerHeightBox;
        private readonly NumericStepper unitPriceBox;

        private readonly Label totalLenLabel;
        private readonly Label volLabel;
        private readonly Label costLabel;
        private readonly Label insulVolLabel;

        /// <summary>
        /// These three input properties are set only by the OK handler; after Cancel they keep
        /// their default of 0.
        /// </summary>
        public double NozzleDiaMM { get; private set; }
        public double LayerHeightMM { get; private set; }
        public double UnitPriceYenPerM3 { get; private set; }
        /// <summary>
        /// Every Recalc overwrites these result properties, so they reflect the last inputs even
        /// after Cancel.
        /// </summary>
        public double TotalInnerLenM { get; private set; }
        public double TotalOuterLenM { get; private set; }
        public double TotalLenM { get; private set; }
        public double VolumeM3 { get; private set; }
        public double CostYen { get; private set; }
        public double InsulationVolumeM3 { get; private set; }

        public PrinterAndResultDialog(double defaultNozzleDiaMM, double defaultLayerHeightMM, double defaultUnitPriceYen,
            List<MIVENIX.Commands.ComputeWallPathAndVolume.BlockCalcInput> blocks)
        {
            // A null block list becomes an empty one, so Recalc then reports zero for every total
            // instead of failing.
            this.blocks = blocks ?? new List<MIVENIX.Commands.ComputeWallPathAndVolume.BlockCalcInput>();

            Title = "3DP 壁パス集計";
            MinimumSize = new Size(320, 250);
            Resizable = true;

            // The steppers hold the value in range: 0–1000 mm for the nozzle and layer height, and
            // 0–1e9 yen for the price. The price is shown in whole yen.
            nozzleBox = new NumericStepper { MinValue = 0, MaxValue = 1000, DecimalPlaces = 3, Increment = 0.1, Value = defaultNozzleDiaMM, Width = 180 };
            layerHeightBox = new NumericStepper { MinValue = 0, MaxValue = 1000, DecimalPlaces = 3, Increment = 0.1, Value = defaultLayerHeightMM, Width = 180 };
            unitPriceBox = new NumericStepper { MinValue = 0, MaxValue = 1000000000, DecimalPlaces = 0, Increment = 100, Value = defaultUnitPriceYen, Width = 180 };

            totalLenLabel = new Label { Text = "-", Font = Fonts.Sans(12f, FontStyle.Bold) };
            volLabel = new Label { Text = "-", Font = Fonts.Sans(12f, FontStyle.Bold) };
            costLabel = new Label { Text = "-", Font = Fonts.Sans(12f, FontStyle.Bold), TextColor = Colors.DarkRed };
            insulVolLabel = new Label { Text = "-", Font = Fonts.Sans(12f, FontStyle.Bold) };

            var recalcBtn = new Button { Text = "再計算" };
            recalcBtn.Click += (s, e) => Recalc();

            var okBtn = new Button { Text = "OK" };
            okBtn.Click += (s, e) =>
            {
                NozzleDiaMM = nozzleBox.Value;
                LayerHeightMM = layerHeightBox.Value;
                UnitPriceYenPerM3 = unitPriceBox.Value;

                Result = DialogResult.Ok;
                Close();
            };

            var cancelBtn = new Button { Text = "キャンセル" };
            cancelBtn.Click += (s, e) =>
            {
                Result = DialogResult.Cancel;
                Close();
            };

            var printerGroup = new GroupBox
            {
                Text = "プリンタープロファイル",
                Content = new TableLayout
                {
                    Spacing = new Size(8, 6),
                    Rows =
                    {
                        new TableRow(new Label { Text = "ノズル径 (mm)" }, nozzleBox),
                        new TableRow(new Label { Text = "レイヤー高さ (mm)" }, layerHeightBox),
                        new TableRow(new Label { Text = "立米単価 (円/㎥)" }, unitPriceBox)
                    }
                }
            };

            var resultGroup = new GroupBox
            {
                Text = "結果",
                Content = new TableLayout
                {
                    Spacing = new Size(8, 6),
                    Rows =
                    {
                        new TableRow(new Label { Text = "パス全長 (m)" }, totalLenLabel),
                        new TableRow(new Label { Text = "体積 (㎥)" }, volLabel),
                        new TableRow(new Label { Text = "金額 (円)" }, costLabel),
                        new TableRow(new Label { Text = "断熱材体積 (㎥)" }, insulVolLabel)
                    }
                }
            };

            Content = new TableLayout
            {
                Padding = 12,
                Spacing = new Size(12, 10),
                Rows =
                {
                    printerGroup,
                    resultGroup,
                    new TableRow(new TableCell(new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Items =
                        {
                            recalcBtn,
                            new Label { Text = "（入力を変更したら再計算）" }
                        }
                    })),
                    new TableRow { ScaleHeight = true },
                    new TableRow(new TableCell(new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Items = { okBtn, cancelBtn }
                    }))
                }
            };

            // The labels are filled once from the default values before the change handlers are
            // attached. After that, every stepper edit recalculates at once.
            Recalc();

            nozzleBox.ValueChanged += (s, e) => Recalc();
            layerHeightBox.ValueChanged += (s, e) => Recalc();
            unitPriceBox.ValueChanged += (s, e) => Recalc();
        }

        private void Recalc()
        {
            var nozzle_mm = nozzleBox.Value;
            var layer_mm = layerHeightBox.Value;
            var unitPriceYen = unitPriceBox.Value;

            // The bead cross-section is the rectangle nozzle × layer plus a circle whose diameter
            // is the layer height. For example, a 20 mm nozzle and 10 mm layer give 200 + 78.54 =
            // 278.54 mm², or 2.7854e-4 m².
            var crossSectionArea_mm2 = (nozzle_mm * layer_mm + Math.PI * Math.Pow(layer_mm / 2.0, 2.0));
            var crossSectionArea_m2 = crossSectionArea_mm2 / 1000000.0;

            double totalInnerLenM = 0.0;
            double totalOuterLenM = 0.0;
            double totalInsulVol = 0.0;

            foreach (var b in blocks)
            {
                // The layer count is the floor of height ÷ layer height. For example, 1000 mm at
                // 10 mm gives 100 layers, so a 12 m base length adds 1200 m. The divisor floor
                // only guards against dividing by zero.
                var innerLayers = SafeFloorToInt(b.InnerH_mm / Math.Max(layer_mm, 1e-9));
                // Outer layers cover only the height above the inner wall, and a taller inner
                // height counts as 0.
                var outerHeight = Math.Max(b.OuterH_mm - b.InnerH_mm, 0.0);
                var outerLayers = SafeFloorToInt(outerHeight / Math.Max(layer_mm, 1e-9));

                // Blocks with no layers, or with a base length within RhinoMath.ZeroTolerance, add
                // nothing.
                if (innerLayers > 0 && b.InnerBaseLenM > Rhino.RhinoMath.ZeroTolerance)
                {
                    totalInnerLenM += b.InnerBaseLenM * innerLayers;
                }

                if (outerLayers > 0 && b.OuterBaseLenM > Rhino.RhinoMath.ZeroTolerance)
                {
                    totalOuterLenM += b.OuterBaseLenM * outerLayers;
                }

                // Insulation volume is the area times the inner height in metres. For example, 2
                // m² × 2500 mm gives 5 m³.
                if (b.InsulAreaM2 > Rhino.RhinoMath.ZeroTolerance && b.InnerH_mm > 0)
                {
                    totalInsulVol += b.InsulAreaM2 * (b.InnerH_mm / 1000.0);
                }
            }

            var totalLenM = totalInnerLenM + totalOuterLenM;
            // For example, 1200 m × 2.7854e-4 m² gives 0.334 m³, and at 30000 yen/m³ that costs
            // about 10026 yen.
            var volumeM3 = totalLenM * crossSectionArea_m2;
            var cost = volumeM3 * unitPriceYen;
            TotalInnerLenM = totalInnerLenM; TotalOuterLenM = totalOuterLenM; TotalLenM = totalLenM;
            VolumeM3 = volumeM3; CostYen = cost; InsulationVolumeM3 = totalInsulVol;

            totalLenLabel.Text = $"{totalLenM:F3}";
            volLabel.Text = $"{volumeM3:F6}";
            // The cost is rounded to whole yen for display only; CostYen keeps the unrounded
            // value.
            costLabel.Text = $"{Math.Round(cost):N0}";
            insulVolLabel.Text = $"{totalInsulVol:F6}";
        }

        private static int SafeFloorToInt(double v)
        {
            // Non-finite ratios count as zero layers, so that block contributes nothing.
            if (double.IsNaN(v) || double.IsInfinity(v)) return 0;
            // The 1e-9 nudge lets a ratio like 2.9999999999 from float division count as 3 rather
            // than 2.
            return (int)Math.Floor(v + 1e-9);
        }
    }
}
