/*
 * Creates a new layer under a given parent that copies a source layer's colour, plot weight,
 * linetype, material, visibility and lock state, but not its objects or sublayers. A name clash
 * among the parent's children, ignoring case, adds a numbered suffix. For example, "Walls" becomes
 * "Walls_Copy", then "Walls_Copy2", "Walls_Copy3" and so on, until a free name is found.
 */
using Rhino;
using Rhino.DocObjects;
using System;

namespace MIVENIX.Utilities
{
    ///<summary>
    /// Layer 配下のオブジェクト以外（設定）を指定レイヤー配下に複製する補助クラス
    /// 指定したレイヤーと同じレイヤー名がコピー先に存在する場合、_Copy 付きの名前で作成する
    ///</summary>
    public static class LayerCopyUtil
    {
        public static Guid CopyLayerProperties(Layer sourceLayer, Guid parentLayerId, RhinoDoc doc)
        {
            // 同親下に同名レイヤーがあるかを確認
            string newLayerName = GetUniqueChildLayerName(doc, parentLayerId, sourceLayer.Name);

            // 名前を決定
            Layer newLayer = new Layer
            {
                Name = newLayerName,
                Color = sourceLayer.Color,
                PlotWeight = sourceLayer.PlotWeight,
                LinetypeIndex = sourceLayer.LinetypeIndex,
                RenderMaterialIndex = sourceLayer.RenderMaterialIndex,
                ParentLayerId = parentLayerId,
                IsVisible = sourceLayer.IsVisible,
                IsLocked = sourceLayer.IsLocked
            };

            // Add returns a negative index on failure. The method then logs the source name and
            // returns Guid.Empty instead of an Id.
            int newLayerIndex = doc.Layers.Add(newLayer);
            if (newLayerIndex < 0)
            {
                RhinoApp.WriteLine("レイヤー追加に失敗: " + sourceLayer.Name);
                return Guid.Empty;
            }

            // The Id is read from the layer stored at the new index.
            return doc.Layers[newLayerIndex].Id;
        }

        //  Private helpers
        /// <summary> 親レイヤー配下にある「元の名前 → _Copy → _Copy2 ...」を探す </summary>
        private static string GetUniqueChildLayerName(RhinoDoc doc, Guid parentLayerId, string sourceName)
        {
            // もし「_Copy」なしで親配下に存在しなければそのまま使う
            if (!IsLayerNameExistInParent(doc, parentLayerId, sourceName))
                return sourceName;

            // 「_Copy」なし：存在していたら _Copy
            int n = 1;
            string candidate = sourceName + "_Copy";

            // 上の処理で存在していたら_Copy2, _Copy3 のどれかが突破
            while (IsLayerNameExistInParent(doc, parentLayerId, candidate))
            {
                n++;
                candidate = sourceName + "_Copy" + n.ToString();
            }

            return candidate;
        }

        // 親配下に指定の名前があるか？
        private static bool IsLayerNameExistInParent(RhinoDoc doc, Guid parentId, string layerName)
        {
            // Every layer in the table is scanned for each candidate name. Deleted layers are
            // skipped, so their names can be reused, and case is ignored, so "walls" blocks
            // "Walls".
            for (int i = 0; i < doc.Layers.Count; i++)
            {
                var layer = doc.Layers[i];
                if (layer == null || layer.IsDeleted)
                    continue;

                if (layer.ParentLayerId == parentId
                    && layer.Name.Equals(layerName, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

    }
}
