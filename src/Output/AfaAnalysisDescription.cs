/*
 * Holds descriptive text for one analysis and for its sample, client and project. Every property
 * is a settable string that starts as an empty string, so unset fields read as empty, never null.
 */
namespace RAFA.Output
{
    public class AfaAnalysisDescription
    {
        public string AnalysisName { get; set; } = "";
        public string AnalysisDetector { get; set; } = "";
        public string AnalysisStubName { get; set; } = "";
        public string AnalysisSEMOperator { get; set; } = "";
        public string AnalysisInstrument { get; set; } = "";
        public string AnalysisComment { get; set; } = "";
        public string AnalysisSampleNumber { get; set; } = "";
        public string SampleGroup { get; set; } = "";
        public string SampleDescription { get; set; } = "";
        public string ClientName { get; set; } = "";
        public string ClientNumber { get; set; } = "";
        public string ProjectNumber { get; set; } = "";
    }
}
