/*
 * Copies selected objects onto every layer chosen in a dialog. For each picked object the geometry
 * is duplicated and added once per found layer with fresh attributes that set only the layer, then
 * the views are redrawn and the copy count is reported.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.UI;
using MIVENIX.Forms;

namespace MIVENIX.Commands
{
    public class CopyObjectsToLayers : Command
    {
        public override string EnglishName => "mivenixCopyObjectsToLayers";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (RhinoGet.GetMultipleObjects("コピーするオブジェクトを選択してください", false, ObjectType.AnyObject, out ObjRef[] objRefs) != Result.Success
                || objRefs == null || objRefs.Length == 0)
            {
                RhinoApp.WriteLine("オブジェクトが選択されませんでした。");
                return Result.Cancel;
            }

            // レイヤー選択 UI
            var dialog = new Forms.SelectLayersDialog(doc, "コピー先のレイヤーを選択してください（複数選択可）");
            dialog.ShowSemiModal(doc, RhinoEtoApp.MainWindow);

            if (!dialog.Result || dialog.SelectedLayerIds == null || dialog.SelectedLayerIds.Count == 0)
            {
                RhinoApp.WriteLine("レイヤー選択がキャンセルされました。");
                return Result.Cancel;
            }

            var selectedLayerIds = dialog.SelectedLayerIds;
            int totalCopied = 0;

            foreach (var objRef in objRefs)
            {
                var obj = objRef.Object();
                if (obj == null) continue;

                // The geometry is duplicated once per object and again for each target layer, so
                // each added object gets its own geometry instance.
                var geometry = obj.DuplicateGeometry();
                if (geometry == null) continue;

                foreach (var layerId in selectedLayerIds)
                {
                    var layer = doc.Layers.FindId(layerId);
                    if (layer == null) continue;

                    // The new attributes carry only the layer index, so the source's name, colour
                    // and other attribute settings are not copied.
                    var attr = new ObjectAttributes { LayerIndex = layer.Index };
                    var duplicate = geometry.Duplicate();
                    if (duplicate == null) continue;

                    doc.Objects.Add(duplicate, attr);
                    // totalCopied counts Add calls, e.g. 2 objects onto 3 layers give 6, less any
                    // skipped for a missing layer or a null duplicate.
                    totalCopied++;
                }
            }

            doc.Views.Redraw();
            RhinoApp.WriteLine($"{totalCopied}個のコピーを作成しました。");

            return Result.Success;
        }
    }
}
