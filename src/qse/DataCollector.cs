using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace velmenix.qse
{
    /// <summary>
    /// Collection engine for the selection tree.
    ///
    /// <para>
    /// <b>Phase 1</b> — <see cref="CollectCategories"/>: single FEC pass over the active document
    ///   (or an explicit scope element set). Returns a <see cref="QseCategoryScan"/> without
    ///   touching a single parameter. O(n) element scan but zero parameter iteration.
    /// </para>
    /// <para>
    /// <b>Phase 2a</b> — <see cref="CollectParameterNames"/>: for ONE category (a subset of
    ///   ElementIds passed as a pre-scoped collection), fetch one representative element and
    ///   enumerate its parameter definitions. Returns a <see cref="QseParameterNamesScan"/>.
    /// </para>
    /// <para>
    /// <b>Phase 2b</b> — <see cref="CollectParameterValues"/>: for ONE category + ONE parameter,
    ///   build the value dictionary for the parameter's tree node. Returns a
    ///   <c>Dictionary&lt;string, List&lt;ElementId&gt;&gt;</c> mapping every distinct value → elements.
    /// </para>
    /// <para>
    /// <b>Legacy</b> — <see cref="CollectCategoryDetail"/>: still intact for backward compatibility.
    ///   Combines phases 2a + 2b for one category in one pass.
    /// </para>
    /// </summary>
    public sealed class DataCollector
    {
        // ── Exclusion tables ─────────────────────────────────────────────────────

        private static readonly HashSet<BuiltInCategory> _excludedCategories =
            new HashSet<BuiltInCategory>
            {
                (BuiltInCategory)(-2001352),
                (BuiltInCategory)(-2001271),
                (BuiltInCategory)(-2001272),
                (BuiltInCategory)(-2000111),
                (BuiltInCategory)(-2000350),
                (BuiltInCategory)(-2001342),
                (BuiltInCategory)(-2000220),
                (BuiltInCategory)(-2000240),
                (BuiltInCategory)(-2000083),
                (BuiltInCategory)(-2000710),
                (BuiltInCategory)(-2000712),
                (BuiltInCategory)(-2000530),
                (BuiltInCategory)(-2000500),
                (BuiltInCategory)(-2000301),
                (BuiltInCategory)(-2000200),
                (BuiltInCategory)(-2006045),
                (BuiltInCategory)(-2000537),
                (BuiltInCategory)(-2000279),
                (BuiltInCategory)(-2003100),
                (BuiltInCategory)(-2000570),
                (BuiltInCategory)(-2000575),
                (BuiltInCategory)(-2002000),
                (BuiltInCategory)(-2000077),
                (BuiltInCategory)(-2008107),
                (BuiltInCategory)(-2003600),
                (BuiltInCategory)(-2000045),
                (BuiltInCategory)(-2000079),
                (BuiltInCategory)(-2000830),
                (BuiltInCategory)(-2000067),
                (BuiltInCategory)(-2000945),
                (BuiltInCategory)(-2000068),
                (BuiltInCategory)(-2000069),
                (BuiltInCategory)(-2000070),
                (BuiltInCategory)(-2000831),
                (BuiltInCategory)(-2000066),
                (BuiltInCategory)(-2009611),
                (BuiltInCategory)(-2009612),
                (BuiltInCategory)(-2009609),
                (BuiltInCategory)(-2000560),
                (BuiltInCategory)(-2000303),
                (BuiltInCategory)(-2000304),
                (BuiltInCategory)(-2003411),
                (BuiltInCategory)(-2010001),
                (BuiltInCategory)(-2000090),
                (BuiltInCategory)(-2000112),
                (BuiltInCategory)(-2006000),
                (BuiltInCategory)(-2000269),
                (BuiltInCategory)(-2000267),
                (BuiltInCategory)(-2000223),
                (BuiltInCategory)(-2000222),
            };

        /// <summary>
        /// Matched against InternalDefinition.BuiltInParameter in IsCollectableParam, which gates
        /// both name listing and value reading.
        /// </summary>
        private static readonly HashSet<BuiltInParameter> _excludedBuiltInParams =
            new HashSet<BuiltInParameter>
            {
                (BuiltInParameter)(-1),
                (BuiltInParameter)(-1002100),
                (BuiltInParameter)(-1009000),
                (BuiltInParameter)(-1002501),
            };

        // ─────────────────────────────────────────────────────────────────────────
        #region Phase 1 — Category Scan
        // ─────────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Phase 1 collection: enumerate all non-type elements in the active document
        /// (or the explicitly supplied scope) and build a category → ElementIds map.
        ///
        /// <para>
        /// No parameter iteration occurs here. The caller stores the result in a
        /// <see cref="QseCategoryScan"/> and populates the tree lazily as the user expands each node.
        /// </para>
        /// </summary>
        /// <param name="uiapp">Revit UI application handle.</param>
        /// <param name="scopeIds">
        /// Optional pre-scoped ElementId collection.
        /// When null or empty, the active document collector is used.
        /// When non-empty, only elements within that set are included, but element IDs are
        /// still reported as document IDs for downstream zoom/isolate.
        /// </param>
        /// <returns>Populated <see cref="QseCategoryScan"/>.</returns>
        public QseCategoryScan CollectCategories(UIApplication uiapp, ICollection<ElementId>? scopeIds = null)
        {
            if (uiapp is null)
                throw new ArgumentNullException(nameof(uiapp));

            // ActiveUIDocument is null when no project is open, so a missing document is raised as
            // an error rather than returned as an empty scan.
            Document? doc = uiapp.ActiveUIDocument?.Document;
            if (doc is null)
                throw new InvalidOperationException("No active document.");

            var scan = new QseCategoryScan();
            var scanSw = Stopwatch.StartNew();

            IList<Element> elements;
            // An empty scope counts as no scope, so the scan falls back to the whole document
            // instead of returning nothing.
            if (scopeIds is not null && scopeIds.Count > 0)
                elements = new FilteredElementCollector(doc, scopeIds)
                              .WhereElementIsNotElementType()
                              .ToElements();
            else
                elements = new FilteredElementCollector(doc)
                              .WhereElementIsNotElementType()
                              .ToElements();

            foreach (Element elem in elements)
            {
                if (!IsCollectableForPhase1(elem))
                    continue;

                // Category is non-null here because IsCollectableForPhase1 rejects elements
                // without one. The map is case-insensitive, so names differing only in case share
                // one list.
                string catName = elem.Category!.Name;
                if (!scan.Categories.TryGetValue(catName, out var ids))
                {
                    ids = new List<ElementId>(32);
                    scan.Categories[catName] = ids;
                }
                ids.Add(elem.Id);
            }

            // Summed from the lists, so this counts only elements that passed the filters, not
            // everything the collector returned.
            scan.TotalElements  = scan.Categories.Values.Sum(v => v.Count);
            scan.LastRefreshed  = DateTime.UtcNow;

            scanSw.Stop();
            Debug.WriteLine(
                $"[QSE] Phase 1: {scan.Categories.Count} categories, "
              + $"{scan.TotalElements} elements in {scanSw.ElapsedMilliseconds} ms");

            return scan;
        }

        /// <summary>
        /// Lightweight exclusion check for Phase 1 — raw FEC pass, no parameter iteration.
        /// Only checks element-level gates.
        /// </summary>
        private static bool IsCollectableForPhase1(Element elem)
        {
            if (IsExcludedByType(elem)) return false;
            // Category must be null-checked before CategoryType and Id are read below.
            if (elem.Category is null) return false;
            if (elem.Category.CategoryType != CategoryType.Model) return false;

            // The category id is cast straight to BuiltInCategory only to probe the exclusion
            // table; an id that names no enum member simply misses it.
            BuiltInCategory builtIn = (BuiltInCategory)elem.Category.Id.IntegerValue;
            if (_excludedCategories.Contains(builtIn)) return false;

            // Must be placed in view
            if (elem is not FamilyInstance && elem.get_BoundingBox(null) is null) return false;

            return true;
        }

        #endregion
        // ─────────────────────────────────────────────────────────────────────────
        #region Phase 2a — Parameter Names
        // ─────────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Phase 2a collection: for ONE category, fetch one representative element from
        /// the supplied ElementId subset and enumerate its parameter names.
        ///
        /// <para>
        /// Called only when the user expands a top-level category node. The full ElementId
        /// collection for the category is already in memory; we peek at index [0] only.
        /// </para>
        /// </summary>
        /// <param name="doc">Active document.</param>
        /// <param name="categoryName">Category being expanded — forwarded to result.</param>
        /// <param name="elementIds">ElementId list for this category (from Phase 1).</param>
        public QseParameterNamesScan CollectParameterNames(
            Document doc,
            string categoryName,
            IList<ElementId> elementIds)
        {
            // Even for empty input, the result carries the category name with an empty name list.
            var scan = new QseParameterNamesScan { CategoryName = categoryName };

            if (doc is null || elementIds is null || elementIds.Count == 0)
                return scan;

            var sw = Stopwatch.StartNew();

            // Re-resolve one element from the document (Phase 1 stores IDs only).
            IList<Element> sample = new FilteredElementCollector(doc, elementIds)
                                       .WhereElementIsNotElementType()
                                       .ToElements();

            // Every id can fail the type filter, e.g. a list of element types; then nothing is
            // listed, not even the sentinel.
            if (sample.Count == 0)
                return scan;

            // The representative is the first element the collector yields, which need not be
            // elementIds[0]. Parameters found only on other elements of the category are not
            // listed.
            Element rep = sample[0];

            // Always include the Type sentinel first
            scan.ParameterNames.Add(TYPE_PARAM_SENTINEL);

            // Keeps the element's own parameter order and lists each name once. List.Contains is
            // case-sensitive, but Phase 2b compares names case-insensitively, so a real parameter
            // named Type is read through the sentinel path.
            foreach (Parameter param in rep.GetOrderedParameters())
            {
                if (!IsCollectableParam(param)) continue;
                string name = param.Definition.Name;
                if (!scan.ParameterNames.Contains(name))
                    scan.ParameterNames.Add(name);
            }

            sw.Stop();
            Debug.WriteLine(
                $"[QSE] Phase 2a '{categoryName}': {scan.ParameterNames.Count} param names "
              + $"in {sw.ElapsedMilliseconds} ms");

            return scan;
        }

        #endregion
        // ─────────────────────────────────────────────────────────────────────────
        #region Phase 2b — Parameter Values
        // ─────────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Phase 2b collection: for ONE category + ONE parameter, build the value dictionary
        /// that populates the third level of the tree (parameter value leaf nodes).
        ///
        /// <para>
        /// Called only when the user expands a specific parameter node. All elements for the
        /// category are already in memory from Phase 1; only the parameter iteration is new work.
        /// </para>
        ///
        /// <para>
        /// Special case: when <paramref name="parameterName"/> equals
        /// <see cref="TYPE_PARAM_SENTINEL"/>, the <c>Element.GetTypeId()</c> path is used instead
        /// of a parameter lookup.
        /// </para>
        ///
        /// <para>
        /// Elements with no value for the parameter are bucketed under <c>"(no value)"</c>
        /// rather than being dropped.
        /// </para>
        /// </summary>
        /// <param name="doc">Active document.</param>
        /// <param name="categoryName">Category being expanded.</param>
        /// <param name="parameterName">Parameter to extract values for.</param>
        /// <param name="elementIds">ElementId list for this category (from Phase 1).</param>
        /// <returns>
        /// Dictionary mapping every distinct display value → list of ElementIds that carry it.
        /// Empty dictionary on error or empty input.
        /// </returns>
        public Dictionary<string, List<ElementId>> CollectParameterValues(
            Document doc,
            string categoryName,
            string parameterName,
            IList<ElementId> elementIds)
        {
            // Case-insensitive keys: values that differ only in case, e.g. "Steel" and "steel",
            // share one bucket keyed by whichever spelling arrives first.
            var valueDict = new Dictionary<string, List<ElementId>>(StringComparer.OrdinalIgnoreCase);

            // An empty parameterName returns an empty dictionary instead of matching a nameless
            // parameter.
            if (doc is null || elementIds is null || elementIds.Count == 0 || string.IsNullOrEmpty(parameterName))
                return valueDict;

            var sw = Stopwatch.StartNew();

            // Re-resolve elements from the document (Phase 1 stored IDs only)
            IList<Element> elements = new FilteredElementCollector(doc, elementIds)
                                         .WhereElementIsNotElementType()
                                         .ToElements();

            if (elements.Count == 0)
                return valueDict;

            // Special case: Type — use element type name, not a parameter
            if (string.Equals(parameterName, TYPE_PARAM_SENTINEL, StringComparison.OrdinalIgnoreCase))
            {
                // Keyed by type id, so each type's name is fetched once per call even when many
                // instances share it.
                var typeCache = new Dictionary<long, string>(32);
                foreach (Element elem in elements)
                {
                    var typeName = GetTypeName(elem, typeCache);
                    // Unlike the parameter path, elements with no type or an unnamed type are left
                    // out here rather than going under (no value).
                    if (!string.IsNullOrEmpty(typeName))
                        AddToValueDict(valueDict, typeName, elem.Id);
                }
            }
            else
            {
                // Holds names of elements referenced by ElementId parameters, for this call only.
                var elemNameCache = new Dictionary<long, string>(64);

                foreach (Element elem in elements)
                {
                    bool found = false;
                    // The first parameter whose name matches wins; any later parameter with the
                    // same name on the element is never read.
                    foreach (Parameter param in elem.GetOrderedParameters())
                    {
                        if (!string.Equals(
                                param.Definition.Name,
                                parameterName,
                                StringComparison.OrdinalIgnoreCase))
                            continue;

                        // A matching but filtered parameter ends the search with found still
                        // false, so the element lands in (no value).
                        if (!IsCollectableParam(param))
                            break;

                        string displayValue = GetDisplayValue(param, doc, elemNameCache);
                        // Empty display strings map to NullValueDisplay so the element stays
                        // reachable from the tree.
                        string value = string.IsNullOrEmpty(displayValue) ? NullValueDisplay : displayValue;
                        AddToValueDict(valueDict, value, elem.Id);
                        found = true;
                        break;
                    }
                    // Elements lacking the parameter are bucketed too, so each element appears in
                    // exactly one bucket and bucket sizes sum to the resolved element count.
                    if (!found)
                        AddToValueDict(valueDict, NullValueDisplay, elem.Id);
                }
            }

            sw.Stop();
            Debug.WriteLine(
                $"[QSE] Phase 2b '{categoryName}.{parameterName}': "
              + $"{valueDict.Count} distinct values in {sw.ElapsedMilliseconds} ms");

            return valueDict;
        }

        #endregion
        // ─────────────────────────────────────────────────────────────────────────
        #region Legacy — CollectCategoryDetail
        // ─────────────────────────────────────────────────────────────────────────

        /// <summary>
        /// Legacy collection for ONE category (phases 2a + 2b combined in one pass).
        /// Retained for backward compatibility.
        /// The phased path goes through <see cref="CollectCategories"/>,
        /// <see cref="CollectParameterNames"/>, and <see cref="CollectParameterValues"/>.
        /// </summary>
        /// <param name="doc">Active Revit document.</param>
        /// <param name="categoryName">Target category name to scan.</param>
        /// <param name="elementIds">Pre-collected ElementId list for the category.</param>
        public QseCategoryDetail CollectCategoryDetail(
            Document doc,
            string categoryName,
            IList<ElementId> elementIds)
        {
            var detail = new QseCategoryDetail { CategoryName = categoryName };

            if (doc is null || elementIds is null || elementIds.Count == 0)
                return detail;

            var sw = Stopwatch.StartNew();

            IList<Element> elements = new FilteredElementCollector(doc, elementIds)
                                         .WhereElementIsNotElementType()
                                         .ToElements();

            if (elements.Count == 0)
                return detail;

            var typeNameCache = new Dictionary<long, string>(32);
            var elemNameCache = new Dictionary<long, string>(64);

            // Names come from the first resolved element only; the case-insensitive set collapses
            // duplicate names.
            var parameterNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Parameter p in elements[0].GetOrderedParameters())
            {
                if (IsCollectableParam(p))
                    parameterNames.Add(p.Definition.Name);
            }

            // Every listed name gets a bucket up front; the ones no element filled are removed
            // further down.
            foreach (var pName in parameterNames)
                detail.Parameters[pName] =
                    new Dictionary<string, List<ElementId>>(8, StringComparer.OrdinalIgnoreCase);

            // Type sentinel always present
            detail.Parameters[TYPE_PARAM_SENTINEL] =
                new Dictionary<string, List<ElementId>>(16, StringComparer.OrdinalIgnoreCase);

            // One element can add to several parameter buckets and, when its type has a name, to
            // the Type bucket. As in Phase 2b, the first parameter of a name wins and a real
            // parameter named Type is read through the sentinel path.
            foreach (Element elem in elements)
            {
                var typeName = GetTypeName(elem, typeNameCache);
                if (!string.IsNullOrEmpty(typeName))
                    AddToDetail(detail.Parameters, TYPE_PARAM_SENTINEL, typeName, elem.Id);

                var readNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { TYPE_PARAM_SENTINEL };
                foreach (Parameter param in elem.GetOrderedParameters())
                {
                    string pName = param.Definition.Name;
                    if (!parameterNames.Contains(pName) || !readNames.Add(pName)) continue;

                    string displayValue = GetDisplayValue(param, doc, elemNameCache);
                    string value = string.IsNullOrEmpty(displayValue) ? NullValueDisplay : displayValue;

                    AddToDetail(detail.Parameters, pName, value, elem.Id);
                }
            }

            // Keys are copied to a list first because a Dictionary cannot be changed while it is
            // enumerated. Type is dropped as well when no element had a type name.
            var emptyParams = detail.Parameters
                .Where(kvp => kvp.Value.Count == 0)
                .Select(kvp => kvp.Key)
                .ToList();
            foreach (var p in emptyParams)
                detail.Parameters.Remove(p);

            // This is the resolved count, which can be below elementIds.Count when some ids fail
            // the type filter.
            detail.TotalElements = elements.Count;
            sw.Stop();

            Debug.WriteLine(
                $"[QSE] Legacy Phase 2 '{categoryName}': {detail.Parameters.Count} params, "
              + $"{elements.Count} elements in {sw.ElapsedMilliseconds} ms");

            return detail;
        }

        #endregion
        // ─────────────────────────────────────────────────────────────────────────
        #region Private helpers
        // ─────────────────────────────────────────────────────────────────────────

        public const string TYPE_PARAM_SENTINEL = "Type";
        /// <summary>
        /// Public so the tree and the filter can match these strings. A real value spelled "(no
        /// value)" shares that bucket.
        /// </summary>
        public const string NullValueDisplay = "(no value)";

        // ── Exclusion gates ───────────────────────────────────────────────────

        private static bool IsExcludedByType(Element e)
        {
            // Class-based gate: these element classes are rejected whatever their category.
            return e is Material
                or AppearanceAssetElement
                or PropertySetElement
                or RevitLinkInstance
                or RevitLinkType
                or ProjectInfo
                or PrintSetting
                or ViewSheetSet
                or DesignOption
                or Phase
                or SelectionFilterElement
                or ParameterElement
                or SpatialElementCalculationLocation
                or Autodesk.Revit.DB.Analysis.EnergyAnalysisDetailModel
                or Autodesk.Revit.DB.Analysis.EnergyAnalysisSpace
                or Autodesk.Revit.DB.Analysis.EnergyAnalysisSurface
                or Autodesk.Revit.DB.Analysis.EnergyAnalysisOpening
                or Autodesk.Revit.DB.Plumbing.PipeSegment
                or ImportInstance
                or Sketch;
        }

        /// <summary>
        /// Shared gate for both names and values. A parameter with no definition or no storage
        /// cannot yield a display string.
        /// </summary>
        private static bool IsCollectableParam(Parameter param)
        {
            if (param?.Definition is null) return false;
            if (param.StorageType == StorageType.None) return false;
            if (param.Definition is InternalDefinition id
                && _excludedBuiltInParams.Contains(id.BuiltInParameter))
                return false;
            return true;
        }

        // ── Value extraction ─────────────────────────────────────────────────

        private static string GetDisplayValue(
            Parameter param,
            Document doc,
            Dictionary<long, string> elementNameCache)
        {
            try
            {
                switch (param.StorageType)
                {
                    case StorageType.String:
                        // AsString can return null for an unset string; empty is returned instead
                        // so callers bucket it under (no value).
                        return param.AsString() ?? string.Empty;

                    case StorageType.Integer:
                        // AsValueString gives the formatted text. When that is empty the raw
                        // integer is shown, so an unformatted 0 still reads as "0" rather than (no
                        // value).
                        string intStr = param.AsValueString();
                        return string.IsNullOrEmpty(intStr) ? param.AsInteger().ToString() : intStr;

                    case StorageType.Double:
                        // Doubles are bucketed by their formatted text, so two lengths that both
                        // format as "100 mm" share one bucket.
                        return param.AsValueString() ?? string.Empty;

                    case StorageType.ElementId:
                    {
                        ElementId? eid = param.AsElementId();
                        if (eid is null) return string.Empty;
                        long key = eid.IntegerValue;
                        // Non-positive ids, including InvalidElementId, count as no value and skip
                        // the document lookup.
                        if (key <= 0L) return string.Empty;
                        // Keyed by the referenced id, so elements that point at the same target
                        // resolve its name once.
                        if (elementNameCache.TryGetValue(key, out string? cached)) return cached;
                        Element? refElem = doc.GetElement(eid);
                        // Falls back to AsValueString when the referenced element is missing or
                        // unnamed; the result is cached even when empty.
                        string resolved = (refElem is not null && !string.IsNullOrEmpty(refElem.Name))
                            ? refElem.Name
                            : param.AsValueString() ?? string.Empty;
                        elementNameCache[key] = resolved;
                        return resolved;
                    }

                    default:
                        return string.Empty;
                }
            }
            catch (Exception ex)
            {
                // Any API exception degrades to an empty string, which callers show as (no value).
                Debug.WriteLine($"[QSE] GetDisplayValue error '{param.Definition?.Name}': {ex.Message}");
                return string.Empty;
            }
        }

        private static string GetTypeName(Element elem, Dictionary<long, string> typeNameCache)
        {
            try
            {
                ElementId typeId = elem.GetTypeId();
                // InvalidElementId marks an element that has no type.
                if (typeId is null || typeId == ElementId.InvalidElementId)
                    return string.Empty;
                long key = typeId.IntegerValue;
                if (typeNameCache.TryGetValue(key, out string? cached)) return cached;
                // An empty name is cached too, so a missing or unnamed type is not looked up
                // again.
                string name = elem.Document.GetElement(typeId)?.Name ?? string.Empty;
                typeNameCache[key] = name;
                return name;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[QSE] GetTypeName error for ElementId {elem.Id}: {ex.Message}");
                return string.Empty;
            }
        }

        // ── Dictionary helpers ────────────────────────────────────────────────

        private static void AddToDetail(
            Dictionary<string, Dictionary<string, List<ElementId>>> paramDict,
            string paramName,
            string displayValue,
            ElementId elemId)
        {
            // Creates the parameter level on demand, so callers need not register the parameter
            // name first.
            if (!paramDict.TryGetValue(paramName, out var valueDict))
            {
                valueDict = new Dictionary<string, List<ElementId>>(8, StringComparer.OrdinalIgnoreCase);
                paramDict[paramName] = valueDict;
            }
            if (!valueDict.TryGetValue(displayValue, out var ids))
            {
                ids = new List<ElementId>(4);
                valueDict[displayValue] = ids;
            }
            ids.Add(elemId);
        }

        private static void AddToValueDict(
            Dictionary<string, List<ElementId>> dict,
            string value,
            ElementId id)
        {
            if (!dict.TryGetValue(value, out var ids))
            {
                ids = new List<ElementId>(4);
                dict[value] = ids;
            }
            ids.Add(id);
        }

        #endregion
    }
}
