/*
 * Builds the store's category → parameter → value → element-id tree, along with a reverse index
 * from each element id to the categories it appears under. Both merge methods create missing
 * levels on demand, with case-insensitive keys, and append ids without duplicates. Repeated or
 * overlapping loads therefore only add to the tree. Clear resets the tree, the index and the scan
 * totals together.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace velmenix.qse
{
    public sealed partial class QseDataStore
    {
        /// <summary>
        /// This reverse index is filled by both merge methods. For example, an id merged under
        /// "Doors" and then under "walls" maps to a set holding both names, compared
        /// case-insensitively.
        /// </summary>
        public Dictionary<ElementId, HashSet<string>> ElementCategories { get; } =
            new Dictionary<ElementId, HashSet<string>>();

        public int TotalElements { get; set; }
        public DateTime LastRefreshed { get; set; }

        /// <summary>
        /// Merges a whole category detail in one pass, walking parameters, then values, then ids.
        /// Existing nodes are reused, so earlier merges for the same category are kept.
        /// </summary>
        public void MergeCategoryDetail(QseCategoryDetail detail)
        {
            string cat = detail.CategoryName;

            if (!Tree.TryGetValue(cat, out var paramStore))
            {
                paramStore = new Dictionary<string, Dictionary<string, List<ElementId>>>(
                    detail.Parameters.Count + 2, StringComparer.OrdinalIgnoreCase);
                Tree[cat] = paramStore;
            }

            foreach (var pKvp in detail.Parameters)
            {
                string p = pKvp.Key;

                if (!paramStore.TryGetValue(p, out var values))
                {
                    values = new Dictionary<string, List<ElementId>>(
                        pKvp.Value.Count + 2, StringComparer.OrdinalIgnoreCase);
                    paramStore[p] = values;
                }

                foreach (var vKvp in pKvp.Value)
                {
                    string v = vKvp.Key;
                    List<ElementId> ids = vKvp.Value;

                    if (!values.TryGetValue(v, out var existing))
                    {
                        existing = new List<ElementId>(ids.Count);
                        values[v] = existing;
                    }

                    foreach (var id in ids)
                    {
                        // Keeps each id once per value. For example, merging [5, 7] onto an
                        // existing [7] gives [7, 5].
                        if (!existing.Contains(id))
                            existing.Add(id);

                        if (!ElementCategories.TryGetValue(id, out var cats))
                        { cats = new HashSet<string>(StringComparer.OrdinalIgnoreCase); ElementCategories[id] = cats; }
                        cats.Add(cat);
                    }
                }
            }
        }

        /// <summary>
        /// Does the same merge as MergeCategoryDetail, but for a single parameter's value map, as
        /// delivered by the parameter-value handler.
        /// </summary>
        public void MergeParameterValues(
            string categoryName,
            string parameterName,
            Dictionary<string, List<ElementId>> values)
        {
            // Null or empty names, or an empty map, return at once, so no empty category or
            // parameter node is created.
            if (string.IsNullOrEmpty(categoryName) || string.IsNullOrEmpty(parameterName)
                || values == null || values.Count == 0)
                return;

            if (!Tree.TryGetValue(categoryName, out var paramStore))
            {
                paramStore = new Dictionary<string, Dictionary<string, List<ElementId>>>(
                    4, StringComparer.OrdinalIgnoreCase);
                Tree[categoryName] = paramStore;
            }

            if (!paramStore.TryGetValue(parameterName, out var byValues))
            {
                byValues = new Dictionary<string, List<ElementId>>(values.Count + 2, StringComparer.OrdinalIgnoreCase);
                paramStore[parameterName] = byValues;
            }

            foreach (var kvp in values)
            {
                string v = kvp.Key;
                List<ElementId> ids = kvp.Value;

                if (!byValues.TryGetValue(v, out var existing))
                {
                    existing = new List<ElementId>(ids.Count);
                    byValues[v] = existing;
                }

                foreach (var id in ids)
                {
                    if (!existing.Contains(id))
                        existing.Add(id);

                    if (!ElementCategories.TryGetValue(id, out var cats))
                    { cats = new HashSet<string>(StringComparer.OrdinalIgnoreCase); ElementCategories[id] = cats; }
                    cats.Add(categoryName);
                }
            }
        }

        /// <summary>
        /// Resets the tree, the reverse index and the totals written by the collect handler, so the
        /// next scan starts from nothing.
        /// </summary>
        public void Clear()
        {
            Tree.Clear();
            ElementCategories.Clear();
            TotalElements = 0;
            LastRefreshed = default;
        }
    }
}
