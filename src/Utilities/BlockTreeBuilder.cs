/*
 * Builds a browsing tree of block definitions by splitting each name at underscores, so
 * "Wall_Soil_A" becomes ROOT, then Wall, then Soil, then A, with the definition attached to A.
 * Deleted and reference definitions are skipped. BuildFilteredTree keeps only names containing the
 * keyword, ignoring case, and then builds the same tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;

namespace MIVENIX.Utilities
{
    public class BlockNode
    {
        public string Name { get; set; }
        public InstanceDefinition Definition { get; set; }   // 葉なら非null
        /// <summary>
        /// Children are keyed by name part, so definitions that share a prefix share the
        /// intermediate nodes.
        /// </summary>
        public Dictionary<string, BlockNode> Children { get; } = new();
        /// <summary>
        /// A leaf can still have children, for example when both "A" and "A_B" are defined.
        /// </summary>
        public bool IsLeaf => Definition != null;

        public BlockNode(string name) { Name = name; }
    }

    public static class BlockTreeBuilder
    {
        // 名前のスプリット規則：'_' で階層化
        public static BlockNode BuildTree(IEnumerable<InstanceDefinition> defs)
        {
            var root = new BlockNode("ROOT");

            foreach (var d in defs.Where(d => d != null && !d.IsDeleted && !d.IsReference))
            {
                // Empty parts are removed, so "_A__B" gives A and B. A name made only of
                // underscores gives no parts and falls back to the whole name.
                var parts = (d.Name ?? "").Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) parts = new[] { d.Name ?? "(Unnamed)" };

                var cur = root;
                for (int i = 0; i < parts.Length; i++)
                {
                    var part = parts[i];
                    if (!cur.Children.TryGetValue(part, out var next))
                    {
                        next = new BlockNode(part);
                        cur.Children.Add(part, next);
                    }
                    cur = next;
                }
                // Names that split the same way, such as "A_B" and "A__B", reach one node, and the
                // later definition replaces the earlier one.
                cur.Definition = d; // 葉にぶら下げる
            }
            return root;
        }

        // 検索ボックス対応のフィルタ済みツリー生成
        public static BlockNode BuildFilteredTree(IEnumerable<InstanceDefinition> defs, string keyword)
        {
            if (string.IsNullOrWhiteSpace(keyword)) return BuildTree(defs);
            keyword = keyword.ToLowerInvariant();

            var filtered = defs.Where(d => (d?.Name ?? "").ToLowerInvariant().Contains(keyword));
            return BuildTree(filtered);
        }
    }
}
