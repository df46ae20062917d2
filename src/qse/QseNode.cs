using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace velmenix.qse
{
    /// <summary>
    /// One node of the selection tree: a category (level 0), a parameter (level 1) or a value
    /// (level 2). A lazy node holds one dummy placeholder child until its children are loaded.
    /// Check boxes follow the tree: checking a node checks its children, and a parent shows true,
    /// false or null (mixed) from its children.
    /// </summary>
    public sealed class QseNode : INotifyPropertyChanged
    {
        private bool? _isChecked = false;
        private bool _isExpanded;
        private int _elementCount;
        private Action<QseNode> _onExpand;

        public QseNode(string name, bool isDummy)
        {
            Name = name;
            IsDummy = isDummy;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string Name { get; }
        public bool IsDummy { get; }
        public QseNode Parent { get; private set; }
        public int Level { get; private set; }
        public ObservableCollection<QseNode> Children { get; } = new ObservableCollection<QseNode>();
        public bool IsLazy { get; private set; }

        public int ElementCount
        {
            get => _elementCount;
            set { if (_elementCount == value) return; _elementCount = value; Notify(nameof(ElementCount)); }
        }

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                if (_isExpanded == value) return;
                _isExpanded = value;
                Notify(nameof(IsExpanded));
                // Expanding a node that is still lazy asks its owner to load the children.
                if (value && IsLazy) _onExpand?.Invoke(this);
            }
        }

        public bool? IsChecked
        {
            get => _isChecked;
            set => SetIsChecked(value, updateChildren: true, updateParent: true);
        }

        public void SetLazy(Action<QseNode> onExpand, string placeholder)
        {
            _onExpand = onExpand;
            IsLazy = true;
            Children.Clear();
            Children.Add(new QseNode(placeholder, isDummy: true) { Parent = this, Level = Level + 1 });
        }

        /// <summary>
        /// Replaces the placeholder with the loaded children. Children loaded under a checked node
        /// come in checked.
        /// </summary>
        public void FulfillLazyLoad(IEnumerable<QseNode> children)
        {
            Children.Clear();
            foreach (var child in children)
            {
                child.Parent = this;
                child.Level = Level + 1;
                if (_isChecked == true && !child.IsDummy) child.SetIsChecked(true, updateChildren: true, updateParent: false);
                Children.Add(child);
            }
            IsLazy = false;
        }

        public void ResetChecked()
        {
            foreach (var child in Children) child.ResetChecked();
            if (_isChecked == false) return;
            _isChecked = false;
            Notify(nameof(IsChecked));
        }

        private void SetIsChecked(bool? value, bool updateChildren, bool updateParent)
        {
            if (_isChecked == value) return;
            _isChecked = value;
            if (updateChildren && value.HasValue)
                foreach (var child in Children.Where(c => !c.IsDummy))
                    child.SetIsChecked(value, updateChildren: true, updateParent: false);
            if (updateParent) Parent?.UpdateCheckFromChildren();
            Notify(nameof(IsChecked));
        }

        private void UpdateCheckFromChildren()
        {
            var states = Children.Where(c => !c.IsDummy).Select(c => c.IsChecked).Distinct().ToList();
            if (states.Count == 0) return;
            SetIsChecked(states.Count == 1 ? states[0] : null, updateChildren: false, updateParent: true);
        }

        private void Notify(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }

    /// <summary>
    /// Holds root nodes for <see cref="QseDataStore.UpdateSelection"/>.
    /// </summary>
    public sealed class TreeViewModel
    {
        public ObservableCollection<QseNode> Roots { get; } = new ObservableCollection<QseNode>();

        /// <summary>Every node in the tree whose IsChecked is true.</summary>
        public ICollection<QseNode> GetSelectedNodes()
        {
            var result = new List<QseNode>();
            void Visit(QseNode node)
            {
                if (node.IsChecked == true) result.Add(node);
                foreach (var child in node.Children) Visit(child);
            }
            foreach (var root in Roots) Visit(root);
            return result;
        }
    }
}
