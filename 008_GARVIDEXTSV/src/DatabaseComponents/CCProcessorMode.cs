namespace GARVIDEX.TSV.DatabaseComponents
{
    /// <summary>
    /// Specifies the program mode (production / certification)
    /// </summary>
    public enum CCProcessorMode
    {
        /// <summary>
        /// Certification mode is used for simulating tests
        /// </summary>
        Certification = 0,

        /// <summary>
        /// production mode
        /// </summary>
        Production = 1
    }
}
