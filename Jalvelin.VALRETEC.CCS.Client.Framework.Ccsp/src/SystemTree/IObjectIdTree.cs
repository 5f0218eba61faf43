using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.SystemTree
{
    /// <summary>
    /// The system tree of units and devices, as a SystemTopology request answers it.
    /// </summary>
    public interface IObjectIdTree
    {
        object Access { get; }
        IObjectIdTreeNode Root { get; }
        IObjectIdTreeNode FindNode(int[] oidArray);
    }

    public interface IObjectIdTreeNode : INotifyPropertyChanged
    {
        int ObjectId { get; }
        int[] AbsoluteObjectId { get; }
        string Name { get; }
        ObjectType NodeObjectType { get; }
        object Value { get; }
        object UserData { get; set; }
        IObjectIdTreeNode Parent { get; }
        IEnumerable<IObjectIdTreeNode> Children { get; }
        event ObjectIdTreeChangedEventHandler OnObjectIdTreeChanged;
        event OjbectIdTreeChildrenChangedEventHandler OnObjectIdTreeChildrenChanged;
    }

    /// <summary>
    /// A node added to or removed from a tree.
    /// </summary>
    public class ObjectIdTreeChangedEventArgs : EventArgs
    {
        public IObjectIdTreeNode AddedNode { get; private set; }
        public IObjectIdTreeNode RemovedNode { get; private set; }

        public ObjectIdTreeChangedEventArgs(IObjectIdTreeNode addedNode, IObjectIdTreeNode removedNode)
        {
            AddedNode = addedNode;
            RemovedNode = removedNode;
        }
    }

    /// <summary>
    /// Raised by a node when a node below it is added or removed.
    /// </summary>
    public delegate void ObjectIdTreeChangedEventHandler(object sender, ObjectIdTreeChangedEventArgs e);

    /// <summary>
    /// Raised by a node when one of its own children is added or removed.
    /// </summary>
    public delegate void OjbectIdTreeChildrenChangedEventHandler(object sender, ObjectIdTreeChangedEventArgs e);
}
