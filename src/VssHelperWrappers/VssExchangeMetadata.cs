namespace DalnoVan.VssHelperWrappers
{
    /// <summary>
    /// Components of the Exchange VSS writer, as <see cref="VssXpWrapper.QueryWriters"/> fills them in
    /// </summary>
    public class VssExchangeMetadata
    {
        public string[] component_captions;
        public string[] component_names;
        public string[] component_fullpaths;
        public string[] component_logicalpaths;
        public string[] component_affected_volumes;
        public string[] component_affected_paths;
        /// <summary>
        /// Number of components. The arrays above are parallel, each with one entry per component
        /// at the same index.
        /// </summary>
        public int n_components;

        /// <summary>
        /// True until the writer's components have been filled in
        /// </summary>
        public bool IsNotInitialized
        {
            // Only component_names is checked; the other arrays are taken to be filled in along
            // with it.
            get { return component_names == null; }
        }
    }
}
