/*
 * Maps a pointer position inside a tree row to a drop zone, then to an insert index among the
 * row's siblings. Resolve, IndexExcluding and InsertIndex are meant to be chained, with the
 * dragged item left out of the sibling count.
 */
namespace AcademicPaperAssistant.Helpers
{
    /// <summary>集合拖放到树节点时的语义：插到节点之前、之后，或放进节点。</summary>
    public enum CollectionDropZone
    {
        Before,
        Into,
        After
    }

    /// <summary>
    /// 收藏/建议等集合树的放置判定。
    /// 上下各 28% 为「前/后」插入带，中间为「放进节点」。
    /// </summary>
    public static class CollectionDropTarget
    {
        public const double EdgeRatio = 0.28;   // NodeHeight(24) 下的命中带

        public static CollectionDropZone Resolve(double y, double rowHeight)
        {
            // A zero or negative height is treated as 1, so the division below never divides by
            // zero.
            var h = rowHeight <= 0 ? 1 : rowHeight;
            var ratio = y / h;
            // With a 24-unit row, y=5 gives 0.21 and returns Before, y=20 gives 0.83 and returns
            // After, and y=12 falls through to Into.
            if (ratio < EdgeRatio) return CollectionDropZone.Before;
            if (ratio > 1 - EdgeRatio) return CollectionDropZone.After;
            return CollectionDropZone.Into;
        }

        /// <summary>把命中带映射成兄弟列表中的插入下标：Before → 目标下标，After → 目标下标+1；目标下标为负时返回 0。</summary>
        public static int InsertIndex(CollectionDropZone zone, int targetIndex)
            => targetIndex < 0 ? 0 : (zone == CollectionDropZone.After ? targetIndex + 1 : targetIndex);

        /// <summary>
        /// node 在兄弟序列中的下标（剔除被拖对象）；
        /// 目标不在列表中时返回 -1。
        /// </summary>
        public static int IndexExcluding<T>(IReadOnlyList<T>? siblings, T node, T exclude) where T : class
        {
            if (siblings == null) return -1;
            var idx = 0;
            foreach (var c in siblings)
            {
                // The match is checked before the exclusion, so passing the dragged item as node
                // still returns its position.
                if (ReferenceEquals(c, node)) return idx;
                // The dragged item is not counted: for [A,B,C] with A dragged, C gets index 1, its
                // position once A is removed.
                if (!ReferenceEquals(c, exclude)) idx++;
            }
            return -1;
        }
    }
}
