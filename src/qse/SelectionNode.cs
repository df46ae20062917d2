namespace velmenix.qse
{
    /// <summary>
    /// Represents one leaf value that the user has checked in the tree.
    /// Instances with the same Category + ParameterName but different
    /// ParameterValues form a single logical "group" for AND logic.
    /// </summary>
    public sealed class SelectionNode
    {
        /// <summary>
        /// All three must match store keys, compared case-insensitively; a mismatch resolves to no
        /// elements.
        /// </summary>
        public string CategoryName { get; set; }
        public string ParameterName { get; set; }
        public string ParameterValue { get; set; }

        public override string ToString() =>
            $"{CategoryName} / {ParameterName} / {ParameterValue}";
    }
}
