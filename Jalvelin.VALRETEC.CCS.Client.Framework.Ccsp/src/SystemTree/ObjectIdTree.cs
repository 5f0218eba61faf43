using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.SystemTree
{
    /// <summary>
    ///App SystemTree class which implements IObjectIdTree 
    /// </summary>
    public class ObjectIdTree : IObjectIdTree
    {
        #region Members, Properties

        /// <summary>
        /// Object to ensure thread-safe access to all members
        /// </summary>
        public object Access { get { return _access; } }

        /// <summary>
        /// Root node of this SystemTree
        /// </summary>
        public IObjectIdTreeNode Root { get { return _root; } }

        // Object to ensure thread-safe access to all members
        protected object _access = new object();

        // Root node of this SystemTree
        private ObjectIdTreeNode _root;

        #endregion

        #region ctor; Add methods

        /// <summary>
        /// Default constructor, assigns the defaults values to root 
        /// </summary>
        public ObjectIdTree()
        {
            int[] oidArray = { 1 };

            _root = new ObjectIdTreeNode(oidArray);
            _root.Name = "System"; 
        }

        /// <summary>
        /// Constructor with defined values for the root 
        /// </summary>
        /// <param name="oidArray">An array containing oids of the root</param>
        /// <param name="name">The root name</param>
        public ObjectIdTree(int[] oidArray, string name)
        {
            _root = new ObjectIdTreeNode(oidArray);
            _root.Name = name; 
        }

        /// <summary>
        /// Adds a node under the root node - duplicates are not checked, do not allow so
        /// </summary>
        /// <param name="newNode">The node to add</param>
        /// <returns>The node added or null on error</returns>
        public ObjectIdTreeNode Add(ObjectIdTreeNode newNode)
        {
            lock (Access)
            {
                if (newNode == null)
                {
                    return null;
                }

                // The node must be strictly deeper than the root. With the default root {1}, a
                // node with OID {1} or {} is rejected here.
                if (newNode.AbsoluteObjectId.Length <= _root.AbsoluteObjectId.Length)
                {
                    return null;
                }

                return Add(_root, newNode);
            }
        }

        /// <summary>
        /// Add a new node to the tree under the root if it does not already exist
        /// </summary>
        /// <param name="oidArray">ObjectId array of the new node</param>
        /// <param name="ot">ObjectType of the new node</param>
        /// <returns>The node added or null on error</returns>
        public ObjectIdTreeNode Add(int[] oidArray, ObjectType ot)
        {
            lock (Access)
            {
                if (oidArray == null || oidArray.Length < 1)
                {
                    return null;
                }

                if (oidArray.Length <= _root.AbsoluteObjectId.Length)
                {
                    return null;
                }

                // Prefix check: every element of the root OID must match the start of oidArray.
                // For root {1}, the array {1,4,3} passes and {2,4,3} returns null.
                int i;
                for (i = 0; i < _root.AbsoluteObjectId.Length; i++)
                {
                    if (_root.AbsoluteObjectId[i] != oidArray[i])
                    {
                        return null;
                    }
                }

                ObjectIdTreeNode newNode = new ObjectIdTreeNode(oidArray);
                newNode.NodeObjectType = ot;
                return Add(_root, newNode);
            }
        }

        /// <summary>
        /// Add or update a node in the tree
        /// </summary>
        /// <param name="oidArray">ObjectId array of the new node</param>
        /// <param name="ot">ObjectType of the new node</param>
        /// <param name="name">name of the new node</param>
        /// <param name="value">value of the new node</param>
        /// <returns>The node added (or updated) or null on error</returns>
        public ObjectIdTreeNode AddOrUpdate(int[] oidArray, ObjectType ot, string name, object value)
        {
            // All checks and the insert happen under one lock, so a concurrent Add cannot slip in
            // between the lookup and the value update.
            lock (Access)
            {
                if (oidArray == null || oidArray.Length < 1)
                {
                    return null;    //failed
                }

                if (oidArray.Length <= _root.AbsoluteObjectId.Length)
                {
                    return null;    //failed
                }

                int i;
                for (i = 0; i < _root.AbsoluteObjectId.Length; i++)
                {
                    if (_root.AbsoluteObjectId[i] != oidArray[i])
                    {
                        return null;  // failed
                    }
                }

                ObjectIdTreeNode newNode = new ObjectIdTreeNode(oidArray);
                newNode.NodeObjectType = ot;
                newNode.Name = name;
                newNode.Value = value;
                ObjectIdTreeNode addedNode = Add(_root, newNode);
                // Add returns the existing node when the OID is already present, or the parent
                // when a ".0" device object was folded into it. In either case the new node was
                // discarded, so the value has to be copied onto the node that was returned.
                if (addedNode != null && addedNode != newNode)
                {
                    // The node already exists - attempt to set its value. This may fail but let the adapter do that
                    addedNode.Value = value;
                }

                return addedNode; // success (added or updated - either way return the node)
            }
        }

        #endregion

        #region Remove methods

        /// <summary>
        /// Remove a node from the tree
        /// </summary>
        /// <param name="oidArray">ObjectId array of the node to be removed</param>
        /// <returns>The orphaned node or null on error</returns>
        public ObjectIdTreeNode Remove(int[] oidArray)
        {
            lock (Access)
            {
                if (oidArray == null || oidArray.Length < 1)
                {
                    return null;
                }

                // Only an OID under this tree's root names a node of it.
                for (int i = 0; i < _root.AbsoluteObjectId.Length; i++)
                {
                    if (i >= oidArray.Length || _root.AbsoluteObjectId[i] != oidArray[i])
                    {
                        return null;
                    }
                }

                // Remove detaches the node from its parent's child list but not from its own
                // Parent link. Clearing Parent here leaves the returned node fully orphaned, with
                // its own subtree still attached.
                ObjectIdTreeNode orphanNode = Remove(_root, oidArray);
                if (orphanNode != null)
                {
                    orphanNode.Parent = null;
                }
                return orphanNode;
            }
        }
        #endregion

        #region Find methods

        /// <summary>
        /// Locate the exact node in the tree indited by oidArray (if it exists)
        /// </summary>
        /// <param name="oidArray"></param>
        /// <returns>The node or null on error, if oidArray does not match a node exactly</returns>
        public IObjectIdTreeNode FindNode(int[] oidArray)
        {
            lock (Access)
            {
                return Find(oidArray);
            }
        }


        /// <summary>
        /// Locate the exact node in the tree indited by oidArray (if it exists)
        /// </summary>
        /// <param name="oidArray"></param>
        /// <returns>The node or null on error, if oidArray does not match a node exactly</returns>
        public ObjectIdTreeNode Find(int[] oidArray)
        {
            lock (Access)
            {
                // An array shorter than the root OID names no node of this tree.
                if (oidArray == null || oidArray.Length < 1 || oidArray.Length < _root.AbsoluteObjectId.Length)
                {
                    return null;
                }

                int i;
                for (i = 0; i < _root.AbsoluteObjectId.Length; i++)
                {
                    if (_root.AbsoluteObjectId[i] != oidArray[i])
                    {
                        return null;
                    }
                }

                // An OID equal to the root's is answered here, because the recursive search only
                // looks at children and would never return the root itself.
                if (oidArray.Length == _root.AbsoluteObjectId.Length)
                {
                    return _root;
                }

                return Find(_root, oidArray);
            }
        }

        /// <summary>
        /// Locate the closest node in the tree indited by oidArray (if it exists)
        /// </summary>
        /// <param name="oidArray"></param>
        /// <returns>The node or null on error, if oidArray does not match a node exactly</returns>
        public ObjectIdTreeNode FindClosestNode(int[] oidArray)
        {
            lock (Access)
            {
                if (oidArray == null || oidArray.Length < 1 || oidArray.Length < _root.AbsoluteObjectId.Length)
                {
                    return null;
                }

                int i;
                for (i = 0; i < _root.AbsoluteObjectId.Length; i++)
                {
                    if (_root.AbsoluteObjectId[i] != oidArray[i])
                    {
                        return null;
                    }
                }

                // The same root-prefix and root-equality rules as Find apply. Past the root, an
                // unmatched OID yields the deepest existing ancestor instead of null.
                if (oidArray.Length == _root.AbsoluteObjectId.Length)
                {
                    return _root;
                }

                return FindClosestNode(_root, oidArray);
            }
        }
        #endregion

        #region Private methods

        /// <summary>
        /// Recursive method to add a node to the branch starting at parent
        /// </summary>
        /// <param name="parent">The parent node of the branch</param>
        /// <param name="newNode">The node to add</param>
        /// <returns>The node added or null on error</returns>
        private static ObjectIdTreeNode Add(ObjectIdTreeNode parent, ObjectIdTreeNode newNode)
        {
            // Children must be a List that stays sorted by OID element at the parent's depth.
            // BinarySearch and Insert at ~index rely on that order, and a non-List Children makes
            // list null here.
            List<ObjectIdTreeNode> list = parent.Children as List<ObjectIdTreeNode>;

            // special case for alarm nodes
            if (parent.NodeObjectType == ObjectType.DeviceBranch &&
                newNode.NodeObjectType == ObjectType.AlarmBranch)
            {
                AddAlarmBranch(parent, newNode);
            }

            ObjectIdTreeNodeComparer c = new ObjectIdTreeNodeComparer(parent.AbsoluteObjectId.Length);
            int index = list.BinarySearch(newNode, c);

            if (index < 0)
            {
                // new node to be added is not found, insert it maintaining the
                // current parent

                // check for valid input. We cannot add more than one branch at a time.
                if (newNode.AbsoluteObjectId.Length > parent.AbsoluteObjectId.Length + 1)
                {
                    return null;
                }

                // now special case valid for devices (not-indexed) objects added under a parent branch object
                //     e.g. the OID 1.4.3.0 is added to complete the object tree for the radio device object 1.4.3
                if (newNode.ObjectId == 0 && newNode.NodeObjectType == ObjectType.DeviceBranch)
                {
                    if (parent.NodeObjectType == ObjectType.Undefined || parent.NodeObjectType == ObjectType.AttributeBranch)
                    {
                        parent.Value = newNode.Value;
                        parent.NodeObjectType = ObjectType.AttributeBranch;
                        return parent;
                    }
                }

                // ~index is the insertion point BinarySearch reports for a missing item, which
                // keeps the list sorted.
                list.Insert((~index), newNode);
                newNode.Parent = parent;

                // raise tree changed event in the parent
                parent.TriggerChildrenChangedEvent(newNode, null);
                // The children-changed event is raised only at the direct parent. Each ancestor up
                // the recursion raises tree-changed as the call unwinds.
                parent.TriggerTreeChangedEvent(newNode, null);
                return newNode;
            }

            // the node to be added collides with an existing node.
            ObjectIdTreeNode nextNode = list[index];

            // if exactly equal, nothing more to do, but return the existing node because it is
            // the same and may be needed to update properties
            if (nextNode.AbsoluteObjectId.Length == newNode.AbsoluteObjectId.Length)
            {
                return nextNode;
            }

            // recurse. Pass the current node as a parent for the new node
            ObjectIdTreeNode ret = Add(nextNode, newNode);
            // The event is raised only when the node was newly inserted. A duplicate, or a ".0"
            // folded into the parent, returns a different node and raises nothing here.
            if (ret != null && ret == newNode)
            {
                // raise tree changed event in the parent
                parent.TriggerTreeChangedEvent(ret, null);
            }
            return ret;
        }

        /// <summary>
        /// Adds an alarm branch (node) to the tree if it does not already exist
        /// </summary>
        /// <param name="deviceNode">The parent ObjectIdTreeNode object</param>
        /// <param name="alarmNode">The alarm ObjectIdTreeNode object</param>
        private static void AddAlarmBranch(ObjectIdTreeNode deviceNode, ObjectIdTreeNode alarmNode)
        {
            List<ObjectIdTreeNode> list = deviceNode.Children as List<ObjectIdTreeNode>;

            ObjectIdTreeNodeComparer c = new ObjectIdTreeNodeComparer(deviceNode.AbsoluteObjectId.Length);
            int index = list.BinarySearch(alarmNode, c);
            if (index < 0)
            {

                // can happen if there are no alarm/clr nodes, first alarm type added 
                // or last alarm/clr removed -> create fake Alarm Node

                // now check to see if the newNode is an ALARM_OID, 
                // Decide: to add an alarm node if the alarm branch is one OID lower than
                //  the new device object.
                // We will call it a probable device alarm branch (it may not be alarmbox)
                //  e.g. the radio device 1.4.3 might have alarm box 1.5.4 in App view or
                //  1.4.4 in other views.
                //  The new device alarm branch will be 1.5.4 which is 1 > the parents objectIdLength.
                // If the alarm node really is to be at 1.2.2 then add the ".0" object as a a base non-indexed
                // node before this add method is called (refer to the special case above in Add method:
                // which takes care of the absent value problem
                if (alarmNode.AbsoluteObjectId.Length == deviceNode.AbsoluteObjectId.Length + 2)
                {
                    int[] oidArray = new int[deviceNode.AbsoluteObjectId.Length + 1];
                    Array.Copy(alarmNode.AbsoluteObjectId, oidArray, oidArray.Length);
                    ObjectIdTreeNode obj = new ObjectIdTreeNode(oidArray);
                    // No change events are raised for the placeholder. Listeners are notified only
                    // when the alarm node itself is added below it.
                    list.Insert((~index), obj);
                    obj.Name = "Alarms";
                    obj.Parent = deviceNode;
                }
            }
        }

        /// <summary>
        /// Recursive method to remove the node whose full ObjectId is oidArray from the branch starting at parent
        /// </summary>
        /// <param name="parent">The parent node of the branch</param>
        /// <param name="oidArray">ObjectId array for the node to be removed</param>
        /// <returns>The orphaned node or null on error</returns>
        private static ObjectIdTreeNode Remove(ObjectIdTreeNode parent, int[] oidArray)
        {
            List<ObjectIdTreeNode> list = parent.Children as List<ObjectIdTreeNode>;
            // The comparer is given the target OID and the depth, and compares each child's
            // element at this depth with oidArray. That is why BinarySearch is passed null as the
            // item.
            ObjectIdTreeNodeToObjectIdComparer comparer = new ObjectIdTreeNodeToObjectIdComparer(oidArray, parent.AbsoluteObjectId.Length);
            int index = list.BinarySearch(null, comparer);

            // check if a collision
            if (index < 0)
            {
                return null;    //failed
            }

            // found, ObjectType can be anything or any state
            ObjectIdTreeNode removedNode = list[index];

            // did we find a standard non-indexed device object?
            // standard device objects OIDs are of form x.y.z.0
            if (removedNode.NodeObjectType == ObjectType.AttributeBranch &&
                removedNode.AbsoluteObjectId.Length + 1 == oidArray.Length &&
                oidArray[oidArray.Length - 1] == 0)
            {
                // found standard device object (OID type of x.y.z.0 - i.e. 1.4.3.0) 
                ObjectIdTreeNode orphanNode = removedNode;

                // orphaned node, to remove
                list.RemoveAt(index);
                parent.TriggerChildrenChangedEvent(null, orphanNode);
                parent.TriggerTreeChangedEvent(null, orphanNode);
                return orphanNode;    //success
            }

            // are there more nodes to search below?
            if (oidArray.Length > removedNode.AbsoluteObjectId.Length)
            {
                // more nodes to search across and below
                ObjectIdTreeNode orphanNode = Remove(removedNode, oidArray);
                if (orphanNode != null)
                {
                    // raise tree changed event in the parent
                    // don't raise child changed as child here is not the 
                    // direct child of this parent (it is a grandchild)
                    parent.TriggerTreeChangedEvent(null, orphanNode);
                }

                return orphanNode;  //success
            }

            // else, this is the node to remove and is an exact match to the end of
            // oidArray

            ObjectIdTreeNode node = removedNode;
            list.RemoveAt(index);
            // raise child changed event as well
            parent.TriggerChildrenChangedEvent(null, node);
            // raise tree changed event too
            parent.TriggerTreeChangedEvent(null, node);
            return node;  // success
        }

        /// <summary>
        /// Recursive method to find a node identified by full OId array. The node is 
        /// an exact compare to the OId. Find has been defined to search under some other object.
        /// Search from for the current node would call FindClosestNode
        /// </summary>
        /// <param name="node">The node from which to start searching from</param>
        /// <param name="oidArray">The OId to search on, will not contain the leading bit those matching node number</param>
        /// <returns>The node if found or null otherwise</returns>
        private static ObjectIdTreeNode Find(ObjectIdTreeNode node, int[] oidArray)
        {
            // A root-length prefix of oidArray is assumed to be checked already. Only elements
            // from this node's depth onward are compared.
            List<ObjectIdTreeNode> list = node.Children as List<ObjectIdTreeNode>;
            ObjectIdTreeNodeToObjectIdComparer comparer = new ObjectIdTreeNodeToObjectIdComparer(oidArray, node.AbsoluteObjectId.Length);
            int index = list.BinarySearch(null, comparer);

            // did we find node?
            if (index < 0)
            {
                // not found, however special case
                // invalid specification of device object OId, does not end with .0
                // if in the tree, node would have no value
                // so check if:
                //     node is attribute branch
                //     oidArray is one longer than node (this is a bit of a hack)
                //     the last element of the array is 0
                // if all true a match, do not fail
                if (node.NodeObjectType == ObjectType.AttributeBranch &&
                    oidArray[oidArray.Length - 1] == 0 &&
                   oidArray.Length == node.AbsoluteObjectId.Length + 1)
                {
                    // device OID forgot the ".0"
                    return node;
                }

                // otherwise not found and a general failure
                return null;
            }

            // found, matched
            ObjectIdTreeNode nextNode = list[index];

            // is node an exact match to oidArray
            if (oidArray.Length == nextNode.AbsoluteObjectId.Length)
            {
                // yes
                return nextNode;
            }

            // oidArray is longer so keep searching lower levels for node that matches best
            return Find(nextNode, oidArray);
        }

        /// <summary>
        /// Recursive method to find closest node identified by the OId array.
        /// </summary>
        /// <param name="node">The node from which to start searching from</param>
        /// <param name="oidArray">The OId to search on, will not contain the leading bit those matching node number</param>
        /// <returns>The node closest to oidArray requested</returns>
        private static ObjectIdTreeNode FindClosestNode(ObjectIdTreeNode node, int[] oidArray)
        {
            List<ObjectIdTreeNode> list = node.Children as List<ObjectIdTreeNode>;
            ObjectIdTreeNodeToObjectIdComparer comparer = new ObjectIdTreeNodeToObjectIdComparer(oidArray, node.AbsoluteObjectId.Length);
            int index = list.BinarySearch(null, comparer);

            // did we find node?
            if (index < 0)
            {
                // found the closest node
                return node;
            }

            ObjectIdTreeNode nextNode = list[index];
            if (oidArray.Length == nextNode.AbsoluteObjectId.Length)
            {
                // found exactly
                return nextNode;
            }
            else
            {
                // oidArray is longer so keep searching for node that matches best
                return FindClosestNode(nextNode, oidArray);
            }
        }
        #endregion
    }
}
