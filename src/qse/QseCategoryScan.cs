using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace velmenix.qse
{
    /// <summary>
    /// Phase 1 result — lightweight category → ElementId snapshot.
    /// No parameter data here; populated by a single FEC pass in
    /// <see cref="DataCollector.CollectCategories"/>.
    /// </summary>
    public sealed class QseCategoryScan
    {
        /// <summary>
        /// Category name → list of ElementIds in that category
        /// (already filtered: types excluded, placed-in-view only).
        /// </summary>
        public Dictionary<string, List<ElementId>> Categories { get; } =
            new Dictionary<string, List<ElementId>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Optional warning text about the scope used for the scan.
        /// </summary>
        public string? ScopeWarning { get; set; }

        /// <summary>Total element count across all categories — for HUD and timing labels.</summary>
        public int TotalElements { get; set; }

        /// <summary>UTC timestamp of the last successful scan.</summary>
        public DateTime LastRefreshed { get; set; }
    }
}
