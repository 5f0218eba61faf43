/*
 * Represents one node of a tree keyed by object id paths. It holds a display name, an object type,
 * a value and user data, and raises change notifications for data binding. The node keeps its full
 * id path and takes its own id from the path's last element. Value may be set from any thread,
 * because the write and its notification are queued onto the application's dispatcher; UserData is
 * assigned and notified at once. The two tree events fire only when a caller invokes the matching
 * Trigger method.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.SystemTree
{
    public class ObjectIdTreeNode : NotifyPropertyChangedBase, IObjectIdTreeNode, IComparable
    {
        private object _value;
        private object _userData;
        private List<ObjectIdTreeNode> _children;

        public int ObjectId { get; private set; }
        /// <summary>
        /// Full path from the root; the array passed in is kept as given, and its last element is
        /// ObjectId.
        /// </summary>
        public int[] AbsoluteObjectId { get; private set; }
        public string Name { get; set; }
        public ObjectType NodeObjectType { get; set; }
        private Object _valuePropertySyncAccess = new Object();
        public Object Value
        {
            get
            {
                lock (_valuePropertySyncAccess)
                {
                    return _value;
                }
            }
            set
            {
                // The check, the assignment and the notification run later on the UI dispatcher, in
                // the order of the sets, so a read right after a set can still return the old value.
                Action Assigner = () =>
                    {
                        lock (_valuePropertySyncAccess)
                        {
                            // == on object compares references, so a newly boxed number equal to
                            // the old one still counts as a change and is notified.
                            if (_value == value)
                            {
                                return;
                            }
                            _value = value;
                        }
                        ///  Notify value update
                        /// 
                        this.NotifyPropertyChanged("Value");
                    };
                Application.Current.Dispatcher.BeginInvoke(Assigner);
            }
        }
        public Object UserData
        {
            get
            {
                return _userData;
            }
            set
            {
                if (value != _userData)
                {
                    _userData = value;
                    this.NotifyPropertyChanged("UserData");
                }
            }
        }
        public IObjectIdTreeNode Parent { get; set; }
        public IEnumerable<IObjectIdTreeNode> Children 
        {
            get
            {
                // Created empty on the first read.
                if (_children == null)
                {
                    _children = new List<ObjectIdTreeNode>();
                }
                return _children;
            }
        }

        public event ObjectIdTreeChangedEventHandler OnObjectIdTreeChanged;
        public event OjbectIdTreeChildrenChangedEventHandler OnObjectIdTreeChildrenChanged;

        public override string ToString()
        {
            return ObjectId.ToString();
        }

        public ObjectIdTreeNode(int[] oidArray)
        {
            // A path needs at least one element; for {3, 7, 12}, ObjectId is 12.
            if (oidArray == null || oidArray.Length < 1)
            {
                throw new ArgumentException("ObjectId array is null or empty");
            }

            int depth = oidArray.Length - 1;

            ObjectId = oidArray[depth];
            AbsoluteObjectId = oidArray;
        }

        public void TriggerChildrenChangedEvent(ObjectIdTreeNode addedNode, ObjectIdTreeNode removedNode)
        {
            if (OnObjectIdTreeChildrenChanged != null)
            {
                OnObjectIdTreeChildrenChanged(this, new ObjectIdTreeChangedEventArgs(addedNode, removedNode));
            }
        }

        public void TriggerTreeChangedEvent(ObjectIdTreeNode addedNode, ObjectIdTreeNode removedNode)
        {
            if (OnObjectIdTreeChanged != null)
            {
                OnObjectIdTreeChanged(this, new ObjectIdTreeChangedEventArgs(addedNode, removedNode));
            }
        }

        /// <summary>
        /// Orders by Name with String.Compare, which is culture-sensitive and puts a null Name
        /// first; anything that is not an ObjectIdTreeNode compares as equal.
        /// </summary>
        public int CompareTo(object obj)
        {
            ObjectIdTreeNode other = obj as ObjectIdTreeNode;
            if (other == null)
            {
                return 0;
            }
            return String.Compare(Name, other.Name);
        }
    }
}
