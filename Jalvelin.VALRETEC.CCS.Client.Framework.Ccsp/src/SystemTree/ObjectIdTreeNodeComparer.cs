using System.Collections.Generic;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.SystemTree
{
    /// <summary>
    /// Orders nodes by the id element at a given depth. Both ids must be longer than that depth.
    /// </summary>
    public class ObjectIdTreeNodeComparer : IComparer<ObjectIdTreeNode>
    {
        private int _depth;

        public ObjectIdTreeNodeComparer(int depth)
        {
            _depth = depth;
        }

        public int Compare(ObjectIdTreeNode x, ObjectIdTreeNode y)
        {
            // A null sorts before any node.
            if (x == null)
            {
                if (y == null)
                {
                    return 0;   // they are equal
                }
                return -1;      // x is less than y
            }

            if (y == null)
            {
                return 1;       // x is greater that y
            }

            int xValue = x.AbsoluteObjectId[_depth];
            int yValue = y.AbsoluteObjectId[_depth];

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
