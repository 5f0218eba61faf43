/*
 * Compares the id a node holds at one depth with the id at the same depth of a path fixed at
 * construction, and returns -1, 0 or 1.
 */
using System.Collections.Generic;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.SystemTree
{
    public class ObjectIdTreeNodeToObjectIdComparer : IComparer<ObjectIdTreeNode>
    {
        private int _depth;
        private int[] _objectIdArray;

        public ObjectIdTreeNodeToObjectIdComparer(int[] oidArray, int depth)
        {
            _objectIdArray = oidArray;
            _depth = depth;
        }

        public int Compare(ObjectIdTreeNode x, ObjectIdTreeNode y)
        {
            if (x == null && y == null)
            {
                return 0;
            }

            // Example: at depth 1, a node with path {3, 7} against the path {3, 9} compares 7 with
            // 9 and gives -1.
            int xValue = x.AbsoluteObjectId[_depth];
            int yValue = _objectIdArray[_depth];

            if (xValue > yValue)
            {
                return 1;       // x is greater than y
            }
            else if (xValue < yValue)
            {
                return -1;      // x is less than y
            }
            else
            {
                return 0;       // x is equal to y
            }
        }
    }
}
