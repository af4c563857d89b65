/*
 * Copies layers under other layers chosen in two dialogs. The user picks one or more source layers
 * and then one or more target parents. Each source layer is passed to
 * LayerCopyUtil.CopyLayerProperties together with each target's Id, and the command then redraws
 * the views and reports the count.
 */
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using MIVENIX.Forms;
using MIVENIX.Utilities;


namespace MIVENIX.Commands
{
    public class CopyLayersAsChild : Command
    {
        public override string EnglishName => "mivenixCopyLayersAsChild";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // コピー元選択ダイアログ
            var sourceDialog = new SelectLayersDialog(doc, "コピー元レイヤーを選択してください（複数可）");
            sourceDialog.ShowSemiModal(doc, Rhino.UI.RhinoEtoApp.MainWindow);

            // A dialog that was not confirmed, a null list or an empty selection ends the command
            // as Cancel before the second dialog opens.
            if (!sourceDialog.Result || sourceDialog.SelectedLayerIds == null || sourceDialog.SelectedLayerIds.Count == 0)
            {
                RhinoApp.WriteLine("コピー元レイヤーが選択されていません。");
                return Result.Cancel;
            }

            var sourceIds = sourceDialog.SelectedLayerIds;

            // コピー先選択ダイアログ
            var targetDialog = new SelectLayersDialog(doc, "コピー先レイヤーを選択してください（複数可）");
            targetDialog.ShowSemiModal(doc, Rhino.UI.RhinoEtoApp.MainWindow);

            if (!targetDialog.Result || targetDialog.SelectedLayerIds == null || targetDialog.SelectedLayerIds.Count == 0)
            {
                RhinoApp.WriteLine("コピー先レイヤーが選択されていません。");
                return Result.Cancel;
            }

            var targetIds = targetDialog.SelectedLayerIds;
            // copyCount counts the source and target pairs handed to the utility: 2 sources and 3
            // targets give 6, minus any pair whose Id no longer resolves to a layer.
            int copyCount = 0;

            // 複数元 × 複数先でコピー
            foreach (var sourceId in sourceIds)
            {
                var sourceLayer = doc.Layers.FindId(sourceId);
                if (sourceLayer == null) continue;

                foreach (var targetId in targetIds)
                {
                    var targetParent = doc.Layers.FindId(targetId);
                    if (targetParent == null) continue;

                    LayerCopyUtil.CopyLayerProperties(sourceLayer, targetParent.Id, doc);
                    copyCount++;
                }
            }

            doc.Views.Redraw();
            RhinoApp.WriteLine($"レイヤーコピーが完了しました（{copyCount} 件）。");
            return Result.Success;
        }
    }
}
