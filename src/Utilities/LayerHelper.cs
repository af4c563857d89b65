/*
 * Returns the index of the layer at a "::"-separated full path such as "A::B::C", creating any
 * missing levels from the top down. Each level is looked up by its accumulated path, for example
 * "A" and then "A::B". A missing level is added under the previous one, so the loop ends holding
 * the deepest layer's index.
 */
using Rhino;
using Rhino.DocObjects;
using System;

namespace MIVENIX.Utilities
{
    public static class LayerHelper
    {
        private const string LayerSeparator = "::";

        public static int EnsureLayer(RhinoDoc doc, string path)
        {
            // The second argument is the value returned when nothing matches, so a missing path
            // gives -1.
            int index = doc.Layers.FindByFullPath(path, -1);
            if (index >= 0) return index;

            // ::分割で分解
            var parts = path.Split(new[] { LayerSeparator }, StringSplitOptions.None);
            string currentPath = "";
            int parentIndex = -1;

            foreach (var part in parts)
            {
                // フルパスを少しずつ積み上げ
                currentPath = string.IsNullOrEmpty(currentPath) ? part : currentPath + LayerSeparator + part;

                // 途中レイヤーが存在していればスキップする
                int existing = doc.Layers.FindByFullPath(currentPath, -1);
                if (existing < 0)
                {
                    Layer newLayer = new Layer
                    {
                        Name = part,                // パスのうち最後のパートとして
                        ParentLayerId = parentIndex >= 0 ? doc.Layers[parentIndex].Id : Guid.Empty
                    };
                    parentIndex = doc.Layers.Add(newLayer);
                }
                else
                {
                    parentIndex = existing;
                }
            }

            return parentIndex;
        }

    }

}
