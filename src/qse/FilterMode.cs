namespace velmenix.qse
{
    /// <summary>
    /// Controls how checked leaf nodes (<c>category / parameter / value</c>) are combined
    /// when resolving the set of elements to select in the Revit active view.
    /// </summary>
    public enum FilterMode
    {
        /// <summary>
        /// <b>OR</b> — selecting elements that match <em>any</em> checked value.
        /// E.g. Pipe Accessory + value A  OR  Pipe Accessory + value B → both sets merged.
        /// </summary>
        OR = 0,

        /// <summary>
        /// <b>AND</b> — selecting elements that match <em>every</em> checked parameter group.
        /// Within the same parameter slot (same category + same param name), values are
        /// still ORed together. Across different parameter slots, intersection is applied.
        /// </summary>
        AND = 1,
    }
}
