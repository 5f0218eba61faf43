using System.Collections.Generic;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement
{
    /// <summary>
    /// A node of a tree; its children are added by value.
    /// </summary>
    public class TreeNode<T>
    {
        public T Value { get; set; }
        public TreeNode<T> Parent { get; private set; }
        public TreeNodeList<T> Children { get; private set; }

        public TreeNode()
        {
            Children = new TreeNodeList<T>(this);
        }

        public class TreeNodeList<TValue> : List<TreeNode<TValue>>
        {
            private readonly TreeNode<TValue> _owner;

            internal TreeNodeList(TreeNode<TValue> owner)
            {
                _owner = owner;
            }

            /// <summary>
            /// Adds a child holding the value and returns it.
            /// </summary>
            public TreeNode<TValue> Add(TValue value)
            {
                TreeNode<TValue> node = new TreeNode<TValue> { Value = value, Parent = _owner };
                Add(node);
                return node;
            }
        }
    }

    /// <summary>
    /// A folder of a device's parameter tree: its name, its path (Uri), the index of its folder
    /// name, and whether it is shown. A folder knows the parameters that decide its visibility.
    /// </summary>
    public class ParameterFolder
    {
        private readonly Dictionary<string, bool> _parameterVisibility = new Dictionary<string, bool>();

        public int Index { get; private set; }
        public string Name { get; set; }
        public string Uri { get; private set; }
        public bool IsVisible { get; set; }

        public ParameterFolder(string name, string uri) : this(-1, name, uri)
        {
            IsVisible = true;
        }

        public ParameterFolder(int index, string name, string uri)
        {
            Index = index;
            Name = name;
            Uri = uri;
        }

        public bool HasParameterUri(string uri)
        {
            return _parameterVisibility.ContainsKey(uri);
        }

        public void SetInitialVisibility(string parameterUri, bool visible, TreeNode<ParameterFolder> node)
        {
            UpdateVisibility(parameterUri, visible, node);
        }

        /// <summary>
        /// The folder is shown while one of its parameters is visible.
        /// </summary>
        public void UpdateVisibility(string parameterUri, bool visible, TreeNode<ParameterFolder> node)
        {
            _parameterVisibility[parameterUri] = visible;
            IsVisible = _parameterVisibility.ContainsValue(true);
        }
    }
}
