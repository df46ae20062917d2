using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace velmenix.qse
{
    /// <summary>
    /// Combines the checked nodes in a tree selection and produces an
    /// <see cref="ICollection{ElementId}"/> ready to pass to
    /// <c>UIDocument.Selection.SetElementIds</c>.
    ///
    /// <para><b>OR mode</b> — every checked node contributes its elements;
    /// the result is the union of all those sets (deduplicated).</para>
    ///
    /// <para><b>AND mode</b> — the algorithm is:
    /// <list type="number">
    ///   <item>Group checked nodes by (CategoryName, ParameterName).</item>
    ///   <item>For each group, build one HashSet&lt;ElementId&gt; covering all
    ///         the parameter values that belong to that group. i.e., if the user
    ///         checked "Pipe Accessory" + value "A" and "Pipe Accessory" + value "B",
    ///         the group set = all elements whose parameter is "A" OR "B" —
    ///         the values within one parameter slot are ORed together.</item>
    ///   <item>Compute the intersection of all group sets. Only elements that appear in
    ///         every group's set survive. This AND's across parameters.</item>
    /// </list>
    /// </para>
    /// </summary>
    public sealed class FilterEngine
    {
        // ── Public API ────────────────────────────────────────────────────────

        /// <summary>
        /// Resolves the checked <paramref name="selectedNodes"/> against
        /// <paramref name="store"/> and returns the combined ElementId set.
        /// </summary>
        /// <param name="store">The populated data store.</param>
        /// <param name="selectedNodes">
        /// Checked leaf values, one per category / parameter / value path.
        /// </param>
        /// <param name="mode">
        /// <see cref="FilterMode.OR"/> = union of all matched elements.<br/>
        /// <see cref="FilterMode.AND"/> = elements that match every parameter group.
        /// </param>
        /// <returns>
        /// The resolved ElementId collection, or an empty collection when nothing is selectable.
        /// </returns>
        public ICollection<ElementId> Apply(
            QseDataStore store,
            IList<SelectionNode> selectedNodes,
            FilterMode mode)
        {
            // Null inputs throw, but an empty node list is valid and selects nothing.
            if (store == null) throw new ArgumentNullException(nameof(store));
            if (selectedNodes == null) throw new ArgumentNullException(nameof(selectedNodes));

            if (selectedNodes.Count == 0)
                return Array.Empty<ElementId>();

            // Any mode other than OR takes the AND path.
            return mode == FilterMode.OR
                ? ApplyOr(store, selectedNodes)
                : ApplyAnd(store, selectedNodes);
        }

        // ── OR implementation ─────────────────────────────────────────────────

        private static ICollection<ElementId> ApplyOr(
            QseDataStore store,
            IList<SelectionNode> nodes)
        {
            // The HashSet collapses ids reached through several checked values or categories.
            var result = new HashSet<ElementId>();

            foreach (var node in nodes)
                foreach (var id in ResolveLeaf(store, node))
                    result.Add(id);

            return result;
        }

        // ── AND implementation ────────────────────────────────────────────────

        private static ICollection<ElementId> ApplyAnd(
            QseDataStore store,
            IList<SelectionNode> nodes)
        {
            // Step 1 — group nodes: key = "Category||ParameterName"
            // Value  = union of all ElementIds for those checked leaf values
            var groups = new Dictionary<string, HashSet<ElementId>>(StringComparer.OrdinalIgnoreCase);

            foreach (var node in nodes)
            {
                // The separator keeps category and parameter apart in the key, and lookup is
                // case-insensitive like the store. Example: A and B under Diameter plus X under
                // System give two groups, producing (A ∪ B) ∩ X.
                string groupKey = node.CategoryName + "||" + node.ParameterName;

                if (!groups.TryGetValue(groupKey, out var groupSet))
                {
                    groupSet = new HashSet<ElementId>();
                    groups[groupKey] = groupSet;
                }

                // A checked value missing from the store adds nothing. Its group can then stay
                // empty, which makes the whole AND result empty.
                foreach (var id in ResolveLeaf(store, node))
                    groupSet.Add(id);
            }

            if (groups.Count == 0)
                return Array.Empty<ElementId>();

            // Step 2 — intersect all group sets
            // Start with the group that has the fewest elements for efficiency
            var ordered = groups.Values.OrderBy(g => g.Count).ToList();

            // A copy of the smallest set, so the per-group sets are never mutated and each step
            // scans at most that many ids.
            var intersection = new HashSet<ElementId>(ordered[0]);

            for (int i = 1; i < ordered.Count; i++)
            {
                intersection.IntersectWith(ordered[i]);
                if (intersection.Count == 0)
                    break; // early exit — nothing left to find
            }

            return intersection;
        }

        // ── Shared lookup ─────────────────────────────────────────────────────

        /// <summary>
        /// Returns the ElementId list stored in the data store for a single leaf node
        /// (category → parameter → value). Returns an empty set when the path is not found.
        /// </summary>
        private static IEnumerable<ElementId> ResolveLeaf(QseDataStore store, SelectionNode node)
        {
            // Each level is a case-insensitive lookup. An unloaded category, parameter or value
            // yields an empty sequence rather than throwing.
            if (!store.Tree.TryGetValue(node.CategoryName, out var paramMap))
                return Enumerable.Empty<ElementId>();

            if (!paramMap.TryGetValue(node.ParameterName, out var valueMap))
                return Enumerable.Empty<ElementId>();

            if (!valueMap.TryGetValue(node.ParameterValue, out var ids))
                return Enumerable.Empty<ElementId>();

            // Returns the stored list itself; ApplyOr and ApplyAnd only enumerate it.
            return ids;
        }

        // ── Helpers ───────────────────────────────────────────────────────────

        /// <summary>
        /// Builds a human-readable description of the active selection,
        /// e.g. "[QSE] OR filter → 7 element(s) selected from 3 checked node(s)."
        /// </summary>
        public string Describe(QseDataStore store, IList<SelectionNode> nodes, FilterMode mode)
        {
            // Runs the full filter again rather than reusing an earlier result, so the count
            // reflects the store as it is now.
            var ids = Apply(store, nodes, mode);
            string modeTag = mode == FilterMode.OR ? "OR" : "AND";
            return $"[QSE] {modeTag} filter → {ids.Count} element(s) selected " +
                   $"from {nodes.Count} checked node(s).";
        }
    }
}
