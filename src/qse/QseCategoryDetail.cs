using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace velmenix.qse
{
    /// <summary>
    /// Phase 2a result — parameter name catalogue for a single category.
    /// Returned by <see cref="DataCollector.CollectParameterNames"/>.
    /// </summary>
    public sealed class QseParameterNamesScan
    {
        /// <summary>The category name this scan belongs to.</summary>
        public string CategoryName { get; set; }

        /// <summary>
        /// Ordered list of parameter definition names found on a representative element.
        /// The display name <see cref="DataCollector.TYPE_PARAM_SENTINEL"/> is always first.
        /// </summary>
        public List<string> ParameterNames { get; } = new List<string>();
    }

    /// <summary>
    /// Legacy detail result for <see cref="DataCollector.CollectCategoryDetail"/>.
    /// </summary>
    public sealed class QseCategoryDetail
    {
        /// <summary>The category name this detail belongs to.</summary>
        public string CategoryName { get; set; }

        /// <summary>
        /// Parameter name → (display value → list of ElementIds).
        /// Special key "Type" holds element type names.
        /// </summary>
        public Dictionary<string, Dictionary<string, List<ElementId>>> Parameters { get; } =
            new Dictionary<string, Dictionary<string, List<ElementId>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Count of elements the collector resolved from the supplied ids, which can be lower than
        /// the list passed in. It stays zero when the method returns early on empty input or when
        /// no element resolves.
        /// </summary>
        public int TotalElements { get; set; }
    }
}
