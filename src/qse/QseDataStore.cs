using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using WpfControls = System.Windows.Controls;

namespace velmenix.qse
{
    /// <summary>
    /// Holds the selection/cache tree:
    ///
    /// <c>Tree["CategoryName"]["ParameterName"]["DisplayValue"] → List&lt;ElementId&gt;</c>
    ///
    /// <para>
    /// The data store is populated on-demand and supports lazy Phase 2 loading:
    /// <list type="bullet">
    ///   <item><c>HasNode(category)</c> / <c>HasParameter(category, param)</c> — O(1) cache probes
    ///    used to decide whether to fire a collection call.</item>
    ///   <item><c>Insert(category, param, valueBucket)</c> — merges a freshly-collected value
    ///    bucket into the cache without replacing sibling nodes.</item>
    ///   <item><c>UpdateSelection()</c> — resolves checked nodes to ElementIds (filter engine)
    ///    and applies them to the active Revit view.</item>
    /// </list>
    /// </para>
    /// </summary>
    public partial class QseDataStore
    {
        // 4-level deep tree: Category → Parameter → Value → ElementIds
        public Dictionary<string, Dictionary<string, Dictionary<string, List<ElementId>>>> Tree { get; set; }

        public QseDataStore()
        {
            // Case-insensitive at the category level; Insert and EnsureCategoryEntry build the
            // inner levels with the same comparer.
            Tree = new Dictionary<string, Dictionary<string, Dictionary<string, List<ElementId>>>>(
                StringComparer.OrdinalIgnoreCase);
        }

        // ── Lazy-load cache helpers ───────────────────────────────────────────

        /// <summary>
        /// Returns true if <paramref name="categoryName"/> already has an entry in the cache.
        /// </summary>
        public bool HasNode(string categoryName)
        {
            // Also true when the category has no parameters yet, as right after
            // EnsureCategoryEntry.
            return Tree.ContainsKey(categoryName);
        }

        /// <summary>
        /// Returns true if the (category, parameter) pair already has an entry
        /// in the cache (Phase 2b result present).
        /// </summary>
        public bool HasParameter(string categoryName, string parameterName)
        {
            // A parameter branch counts as loaded even when its value dictionary is empty.
            return Tree.TryGetValue(categoryName, out var paramDict)
                && paramDict.ContainsKey(parameterName);
        }

        /// <summary>
        /// Ensures that <c>Tree[categoryName]</c> has an empty parameter dictionary,
        /// without erasing any existing sibling parameter branches. Used after Phase 2a
        /// to register the category even before individual parameter values are loaded.
        /// </summary>
        public void EnsureCategoryEntry(string categoryName)
        {
            if (!Tree.ContainsKey(categoryName))
                Tree[categoryName] = new Dictionary<string, Dictionary<string, List<ElementId>>>(
                    StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Merges a <c>Dictionary&lt;value, List&lt;ElementId&gt;&gt;</c> bucket (Phase 2b result)
        /// into the tree at <c>Tree[categoryName][parameterName]</c>.
        /// Existing buckets for sibling parameters are untouched.
        /// </summary>
        public void Insert(
            string categoryName,
            string parameterName,
            Dictionary<string, List<ElementId>> valueBucket)
        {
            if (!Tree.TryGetValue(categoryName, out var paramDict))
            {
                paramDict = new Dictionary<string, Dictionary<string, List<ElementId>>>(
                    StringComparer.OrdinalIgnoreCase);
                Tree[categoryName] = paramDict;
            }

            if (!paramDict.TryGetValue(parameterName, out var valueDict))
            {
                valueDict = new Dictionary<string, List<ElementId>>(StringComparer.OrdinalIgnoreCase);
                paramDict[parameterName] = valueDict;
            }

            // Merges per value: keys in the bucket overwrite existing ones, and values absent from
            // the new bucket keep their old lists. Lists are stored by reference.
            foreach (var kvp in valueBucket)
                valueDict[kvp.Key] = kvp.Value;
        }

        // ── Selection → active view ───────────────────────────────────────────

        /// <summary>
        /// Resolves the currently checked nodes of <paramref name="viewmodel"/>,
        /// runs the filter engine (OR or AND), and applies the result to the active
        /// Revit view via <c>UIDocument.Selection.SetElementIds</c>.
        ///
        /// <para>
        /// Returns an array of data-row strings ("Category | Name | Id")
        /// used by the host to populate the extended results panel.
        /// </para>
        /// </summary>
        /// <param name="uiapp">Revit UIApplication handle (used to reach the active UIDocument).</param>
        /// <param name="viewmodel">TreeViewModel instance that owns the checked node objects.</param>
        /// <param name="treeView">The WPF tree view hosting the nodes.</param>
        /// <param name="mode">OR / AND combine logic.</param>
        /// <returns>Data-row strings or an empty array on any failure.</returns>
        public string[] UpdateSelection(
            UIApplication uiapp,
            TreeViewModel viewmodel,
            WpfControls.TreeView treeView,
            FilterMode mode = FilterMode.OR)
        {
            // A missing application, view model or document returns no rows and leaves the Revit
            // selection untouched.
            if (uiapp is null || viewmodel is null) return Array.Empty<string>();

            var uidoc = uiapp.ActiveUIDocument;
            if (uidoc is null) return Array.Empty<string>();

            // 1. Collect checked leaf nodes as SelectionNode value objects
            ICollection<QseNode> checkedQseNodes = viewmodel.GetSelectedNodes();
            // Only value leaves become SelectionNodes; a checked category or parameter node counts
            // only through the leaves beneath it.
            IList<SelectionNode> checkedDataNodes = ResolveToCheckedLeaves(checkedQseNodes, Tree);

            // 2. Run filter engine
            var engine = new FilterEngine();
            // An empty id set still reaches SetElementIds, which clears the current Revit
            // selection.
            ICollection<ElementId> ids = engine.Apply(this, checkedDataNodes, mode);

            // 3. Apply to Revit view
            try
            {
                // A failed selection is only logged; rows are still built from the resolved ids.
                uidoc.Selection.SetElementIds(ids);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[QSE] SetElementIds failed: {ex.Message}");
            }

            // 4. Build result rows for the results panel
            var resultList = new List<string>(ids.Count);
            foreach (var id in ids)
            {
                // Ids that no longer resolve are skipped, so there can be fewer rows than selected
                // ids.
                var elem = uidoc.Document.GetElement(id);
                if (elem is null) continue;
                // Row format is category name (empty when null), element name and integer id,
                // separated by " | ".
                resultList.Add($"{elem.Category?.Name} | {elem.Name} | {elem.Id.IntegerValue}");
            }
            return resultList.ToArray();
        }

        /// <summary>
        /// Walks <paramref name="nodes"/> recursively and builds a
        /// <see cref="SelectionNode"/> for every value leaf reached.
        /// </summary>
        private static IList<SelectionNode> ResolveToCheckedLeaves(
            ICollection<QseNode> nodes,
            Dictionary<string, Dictionary<string, Dictionary<string, List<ElementId>>>> tree)
        {
            var result = new List<SelectionNode>();

            void Visit(QseNode node)
            {
                // Level 2 is a value leaf below a parameter node and a category node; leaves
                // missing either ancestor are skipped.
                if (node.Level == 2) // Value leaf
                {
                    // Walk up to get category, parameter, value
                    var parent = node.Parent;                          // Parameter node
                    var grandParent = parent?.Parent;                  // Category node

                    if (parent != null && grandParent != null)
                    {
                        result.Add(new SelectionNode
                        {
                            CategoryName = grandParent.Name,
                            ParameterName = parent.Name,
                            ParameterValue = node.Name,
                        });
                    }
                }

                // The walk also descends from leaves and from checked parents, so one leaf can be
                // emitted twice; both filter modes collapse duplicates into sets.
                foreach (var child in node.Children)
                    Visit(child);
            }

            foreach (var node in nodes)
                Visit(node);

            return result;
        }
    }
}
