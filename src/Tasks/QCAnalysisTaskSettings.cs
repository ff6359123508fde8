namespace RAFA.Tasks
{
    /// <summary>
    /// The machine's QC settings (Engine/Configuration/QcTaskSettings.xml): where the Al and C Ka1 lines of the
    /// standards are expected (eV) and how far a fitted centre may lie from them.
    /// </summary>
    public class QCAnalysisTaskSettings
    {
        public double AlKa1Position { get; set; } = 1486.7;
        public double AlKa1Tolerance { get; set; } = 10;
        public double CKa1Position { get; set; } = 277;
        public double CKa1Tolerance { get; set; } = 10;
    }
}
