namespace TELSANIA.Cartographer.Plugins.Crawlers
{
    /// <summary>Result object returned by all crawler handlers for pipeline statistics.</summary>
    public class CrawlResult
    {
        /// <summary>
        /// Count of step components listed in the solution, whatever their outcome.
        /// </summary>
        public int Found { get; set; }
        public int Created { get; set; }
        public int Updated { get; set; }
        /// <summary>
        /// Covers unchanged, not-found and failed steps alike, and new rows that the licence tier's
        /// component limit held back.
        /// </summary>
        public int Skipped { get; set; }
        public int Removed { get; set; }
    }
}
