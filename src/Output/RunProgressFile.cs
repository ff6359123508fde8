/*
 * Gathers the events, counts and instrument readings of one particle-analysis run and turns them
 * into a plain-text progress report. Callers record entries through the AddData overloads,
 * directly or through the Type-based dispatcher. Entries go into one list per category, and most
 * of these lists drop exact duplicates. Start and UpdateDataFromVdTree read beam, optics,
 * detector-mixer and emission values from a virtual device tree. GetProgressTxt calls MakeOutput,
 * which builds the heading, the result summary, a particle table ordered by count, and a footer of
 * totals and messages. CS0436 warnings (a local type conflicting with an imported one) are
 * silenced for the whole file.
 */
#pragma warning disable CS0436
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

using ThermoScientific.RAFA;
using ThermoScientific.Utils;

namespace RAFA.Output
{
    /// <summary>
    /// Holds all state for a single run report. The lists are filled during the run and read each
    /// time the report text is rebuilt.
    /// </summary>
    public class RunProgressFile : Notifies
    {
        #region Enums
        /// <summary>
        /// Configuration problems found before a run. They are printed only under a
        /// Warnings.Invalidation entry in the footer, never on their own.
        /// </summary>
        public enum Invalidation
        {
            StageNotPresent,
            NoAnalysesConfigured,
            StageConfigNotPresent,
            StageConfigInvalid,
            InvalidAnalysisNameCharacter,
            DuplicateAnalysisName
        }

        /// <summary>
        /// FailedToFindParticles descriptions are printed in the heading. InvalidTileSet and
        /// UnanticipatedState are printed in the footer's ERROR section. EmissionDrift is recorded
        /// by emissionDrifted and has no line of its own in either place.
        /// </summary>
        public enum Errors
        {
            InvalidTileSet,
            UnanticipatedState,
            EmissionDrift,
            FailedToFindParticles
        }

        /// <summary>
        /// Every value except FatalErrorOnSampleCurrent has a message in the footer's fatal block.
        /// Any entry, including that one, still causes both banner lines to be printed.
        /// </summary>
        public enum FatalErrors
        {
            FatalErrorOnClearStatistics,
            FatalErrorOnSetFilamentDrive,
            FatalErrorOnDoAutoAlignGuncap,
            FatalErrorOnAutoVideo,
            FatalErrorOnSampleCurrent,
            FatalErrorOnSaveQCToFile
        }

        /// <summary>
        /// Printed near the top of the report in the order recorded. ExceededMax is the exception:
        /// it is held back and printed after the emission lines.
        /// </summary>
        public enum Informational
        {
            PassedAutoVideo,
            FailedAutoVideo,
            PassedAutoFocus,
            FailedAutoFocus,
            StartQC,
            CompletedQC,
            FailedQC,
            ExceededMax
        }

        public enum Unknowns
        {
            UnexpectedParticle
        }

        /// <summary>
        /// Invalidation is a marker value. It prints every stored InvalidationStruct instead of a
        /// message of its own.
        /// </summary>
        public enum Warnings
        {
            Invalidation,
            UnknownTokenType,
            DoStageFieldException
        }

        /// <summary>
        /// AnalysisCompleted is printed right after the totals. The other values are printed in the
        /// NOTIFICATION part of the footer.
        /// </summary>
        public enum PageInformationals
        {
            SinceLastParticelCount,
            AnalysisCompleted,
            AnalysisPaused,
            AnalysisTerminated,
            None
        }

        /// <summary>
        /// Each value becomes a "Failed in …" line in the NOTIFICATION part of the footer.
        /// </summary>
        public enum NonPageError
        {
            FailedAutoVideo,
            FailedAutoFocus,
            FailedGunAlign,
            FailedGoToStub,
            FailedMoveToTile,
            FailedOnTVMEvent,
            FailedDoStageField,
            FailedTDoAnalysisParticleCount
        }

        #endregion

        #region Structs
        /// <summary>
        /// The record structs below use the default value equality over both fields. A code
        /// recorded twice with the same description counts as a duplicate, while a code recorded
        /// with a different description is kept as a new entry.
        /// </summary>
        public struct InvalidationStruct
        {
            public Invalidation invalidation;
            public string description;
        }

        public struct ErrorStruct
        {
            public Errors errorCode;
            public string description;
        }

        public struct FatalErrorsStruct
        {
            public FatalErrors fatalErrorCode;
            public string description;
        }

        public struct InformationalStruct
        {
            public Informational informationalCode;
            public string description;
        }

        public struct UnknownStruct
        {
            public Unknowns unknownCode;
            public string description;
        }

        /// <summary>
        /// One row of the particle table: a class name and the number of particles counted for it.
        /// </summary>
        public struct RuleStruct
        {
            public string ruleName;
            public uint particleCount;
        }

        public struct WarningStruct
        {
            public Warnings warningCode;
            public string description;
        }

        public struct PageInformationalStruct
        {
            public PageInformationals pageInformationalCode;
            public string description;
        }

        public struct NonPageErrorsStruct
        {
            public NonPageError nonPageErrorsCode;
            public string description;
        }
        #endregion

        #region Fields
        private bool emissionDriftedBool;
        private double postRunEmission, emissionInitial;
        private float areaScanned;
        private bool runFinished;
        private float sampleCurrentDesired, sampleCurrentDelta;
        /// <summary>
        /// Set by failedSampleCurrent and cleared by createFooter once the line has been printed.
        /// </summary>
        private bool sampleCurrentFailed;
        /// <summary>
        /// Goes up by one on every AddData(Unknowns) call, even when the entry is a duplicate and
        /// is not stored. This total can therefore be larger than UnknownList.Count.
        /// </summary>
        private int numOfUnexpected;

        /// <summary>
        /// startingTime is set by Start and finishedTime by the RunFinished setter. Until then each
        /// keeps the default DateTime value.
        /// </summary>
        private DateTime startingTime, finishedTime;

        /// <summary>
        /// Unlike the other lists, invalidations are added without a duplicate check.
        /// </summary>
        List<InvalidationStruct> invalidationList = new List<InvalidationStruct>();
        private List<ErrorStruct> errorsList = new List<ErrorStruct>();
        List<FatalErrorsStruct> fatalErrorsList = new List<FatalErrorsStruct>();
        private List<InformationalStruct> informationalList = new List<InformationalStruct>();
        private List<NonPageErrorsStruct> nonPageErrorsList = new List<NonPageErrorsStruct>();
        List<PageInformationalStruct> pageInformationalList = new List<PageInformationalStruct>();
        private List<UnknownStruct> unknownList = new List<UnknownStruct>();
        private List<WarningStruct> warningList = new List<WarningStruct>();
        /// <summary>
        /// Filled either one name at a time by addRule or all at once by SetAnalyzedClasses. It
        /// feeds both the particle table and the footer totals.
        /// </summary>
        List<RuleStruct> Rules { get; } = new List<RuleStruct>();

        /// <summary>
        /// These stay zero until UpdateDataFromVdTree is called, and the result summary prints them
        /// as they are.
        /// </summary>
        private float _beamEnergyKV, _workingDistance, _spot, _contrast, _brightness;
        private string afaCurrentRunBaseDirectory = DEFAULT_STRING_VALUE;
        /// <summary>
        /// Printed as the data filename and the results directory until AFACurrentRunBaseDirectory
        /// is set.
        /// </summary>
        const string DEFAULT_STRING_VALUE = "(none)";

        #endregion

        #region Properties

        /// <summary>
        /// The setter replaces the whole list and raises a notification. Adding items through the
        /// getter changes the list without any notification, and the same holds for the list
        /// properties below.
        /// </summary>
        public List<InvalidationStruct> InvalidationList
        {
            get => invalidationList;
            set
            {
                invalidationList = value; OnPropertyChanged("InvalidationList");
            }
        }
        public List<ErrorStruct> ErrorsList
        {
            get => errorsList;
            set
            {
                errorsList = value; OnPropertyChanged("ErrorsList");
            }
        }

        public List<FatalErrorsStruct> FatalErrorsList
        {
            get => fatalErrorsList;
            set
            {
                fatalErrorsList = value; OnPropertyChanged("FatalErrorsList");
            }
        }

        public List<InformationalStruct> InformationalList
        {
            get => informationalList;
            set
            {
                informationalList = value; OnPropertyChanged("InformationalList");
            }
        }

        public List<NonPageErrorsStruct> NonPageErrorsList
        {
            get => nonPageErrorsList;
            set
            {
                nonPageErrorsList = value; OnPropertyChanged("NonPageErrorsList");
            }
        }

        public List<PageInformationalStruct> PageInformationalList
        {
            get => pageInformationalList;
            set
            {
                pageInformationalList = value; OnPropertyChanged("PageInformationalList");
            }
        }

        public List<UnknownStruct> UnknownList
        {
            get => unknownList;
            set
            {
                unknownList = value; OnPropertyChanged("UnknownList");
            }
        }

        public List<WarningStruct> WarningList
        {
            get => warningList;
            set
            {
                warningList = value; OnPropertyChanged("WarningList");
            }
        }

        public string AFACurrentRunBaseDirectory
        {
            get => afaCurrentRunBaseDirectory;
            set
            {
                afaCurrentRunBaseDirectory = value; OnPropertyChanged("AFACurrentRunBaseDirectory");
            }
        }

        public bool EmissionDriftedBool
        {
            get => emissionDriftedBool;
            set
            {
                emissionDriftedBool = value; OnPropertyChanged("EmissionDriftedBool");
            }
        }

        public double PostRunEmission
        {
            get => postRunEmission;
            set
            {
                postRunEmission = value; OnPropertyChanged("PostRunEmission");
            }
        }

        /// <summary>
        /// Setting this also recomputes the drift flag against the current post-run value. It
        /// writes the backing field directly, so no EmissionDriftedBool notification is raised.
        /// </summary>
        public double Emissioninitial
        {
            get => emissionInitial;
            set
            {
                emissionInitial = value; OnPropertyChanged("Emissioninitial");
                emissionDriftedBool = emissionInitial != postRunEmission;
            }
        }

        public float AreaScanned
        {
            get => areaScanned;
            set
            {
                areaScanned = value; OnPropertyChanged("AreaScanned");
            }
        }

        /// <summary>
        /// The setter stamps finishedTime, which the "completed successfully at" line uses. It
        /// raises no property notification.
        /// </summary>
        public bool RunFinished
        {
            get => runFinished;
            set
            {
                runFinished = value; finishedTime = DateTime.Now;
            }
        }

        public AfaAnalysisDescription AnalysisDescription { get; private set; }

        /// <summary>
        /// Root of the current user's registry hive. The report opens a subkey under it to read the
        /// timeout shown in the SinceLastParticelCount message.
        /// </summary>
        Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser;
        #endregion

        /// <summary>
        /// Stored by failedSampleCurrent and printed once in the footer, which then resets it to
        /// empty.
        /// </summary>
        string sampleCurrentDescription = "";

        /// <summary>
        /// The description supplies the analysis name, detector, stub, client and operator fields
        /// used throughout the report, so it must not be null by the time any text is built.
        /// </summary>
        public RunProgressFile(AfaAnalysisDescription description)
        {
            AnalysisDescription = description;
        }

        #region Add Data
        public void AddData(Invalidation pInvalidation, string pDescription)
        {
            addInvalidation(pInvalidation, pDescription);
        }

        public void AddData(Errors pErrors, string pDescription)
        {
            addError(pErrors, pDescription);
        }

        public void AddData(FatalErrors pFatalErrors, string pDescription)
        {
            addFatalError(pFatalErrors, pDescription);
        }

        public void AddData(Informational pInformational, string pDescription)
        {
            addInformational(pInformational, pDescription);
        }

        public void AddData(NonPageError pNonPageErrors, string pDescription)
        {
            addNonPageError(pNonPageErrors, pDescription);
        }

        public void AddData(PageInformationals pPageInformationals, string pDescription)
        {
            addPageInformational(pPageInformationals, pDescription);
        }

        /// <summary>
        /// Adds pNewCounts to the running count for the named class, or creates the class if it is
        /// new.
        /// </summary>
        public void AddData(string pRuleName, uint pNewCounts)
        {
            addRule(pRuleName, pNewCounts);
        }

        public void AddData(Unknowns pUnknowns, string pDescription)
        {
            addUnknown(pUnknowns, pDescription);
            ++numOfUnexpected;
        }

        public void AddData(Warnings pWarnings, string pDescription)
        {
            addWarnings(pWarnings, pDescription);
        }

        /// <summary>
        /// Records a sample-current failure. Only the latest call is kept, because each call
        /// overwrites the stored values.
        /// </summary>
        public void AddData(float pDesired, float pDelta, string pDescription)
        {
            failedSampleCurrent(pDesired, pDelta, pDescription);
        }

        /// <summary>
        /// Checks emission drift against an absolute ceiling and a relative-change bound. Call it
        /// after UpdateDataFromVdTree, because that method sets PostRunEmission and also overwrites
        /// the drift flag.
        /// </summary>
        public void AddData(int pBoundsUpper, int pBoundsLower)
        {
            emissionDrifted(pBoundsUpper, pBoundsLower);
        }


        /// <summary>
        /// Routes a loosely typed record to the matching overload. pEnumType picks the overload:
        /// string for a rule count, one of the enum types for a coded message, float for a
        /// sample-current failure, and int for emission bounds. Only the supplemental arguments for
        /// that overload are used. An unlisted type does nothing. The int is cast without
        /// validation, so a value outside the enum is stored but matches no switch case when the
        /// report is printed.
        /// </summary>
        public void AddData(Type pEnumType, int pEnumValue, string pDescription
            , float pSupplimentalFloat1, float pSupplimentalFloat2
            , int pSupplimentalInt1, int pSupplimentalInt2
            , uint pSupplimentalUint1)
        {
            if (pEnumType == typeof(string))
                AddData(pDescription, pSupplimentalUint1);

            if (pEnumType == typeof(Invalidation))
            {
                Invalidation reason = (Invalidation)pEnumValue;
                AddData(reason, pDescription);
            }

            if (pEnumType == typeof(Errors))
            {
                Errors reason = (Errors)pEnumValue;
                AddData(reason, pDescription);
            }

            if (pEnumType == typeof(FatalErrors))
            {
                FatalErrors reason = (FatalErrors)pEnumValue;
                AddData(reason, pDescription);
            }

            if (pEnumType == typeof(Informational))
            {
                Informational reason = (Informational)pEnumValue;
                AddData(reason, pDescription);
            }

            if (pEnumType == typeof(NonPageError))
            {
                NonPageError reason = (NonPageError)pEnumValue;
                AddData(reason, pDescription);
            }

            if (pEnumType == typeof(PageInformationals))
            {
                PageInformationals reason = (PageInformationals)pEnumValue;
                AddData(reason, pDescription);
            }

            if (pEnumType == typeof(Unknowns))
            {
                Unknowns reason = (Unknowns)pEnumValue;
                AddData(reason, pDescription);
            }

            if (pEnumType == typeof(Warnings))
            {
                Warnings reason = (Warnings)pEnumValue;
                AddData(reason, pDescription);
            }

            if (pEnumType == typeof(float))
                AddData(pSupplimentalFloat1, pSupplimentalFloat2, pDescription);
            if (pEnumType == typeof(int))
                AddData(pSupplimentalInt1, pSupplimentalInt2);
        }
        #endregion

        #region Add Data Implementation
        /// <summary>
        /// Appends unconditionally, so repeated invalidations each get their own line.
        /// </summary>
        void addInvalidation(Invalidation pInvalidation, string pDescription)
        {
            InvalidationList.Add(new InvalidationStruct
            {
                invalidation = pInvalidation,
                description = pDescription
            });
        }

        /// <summary>
        /// Contains uses the struct's value equality. For example, recording InvalidTileSet with
        /// "tile 3" twice keeps one entry, while "tile 3" and then "tile 4" keeps two.
        /// </summary>
        void addError(Errors pErrors, string pDescription)
        {
            var newdata = new ErrorStruct { errorCode = pErrors, description = pDescription };

            if (!ErrorsList.Contains(newdata))
            {
                ErrorsList.Add(newdata);
            }
        }

        void addFatalError(FatalErrors pFatalErrors, string pDescription)
        {
            var newdata = new FatalErrorsStruct { fatalErrorCode = pFatalErrors, description = pDescription };

            if (!FatalErrorsList.Contains(newdata))
            {
                FatalErrorsList.Add(newdata);
            }
        }

        void addInformational(Informational pInformational, string pDescription)
        {
            var newdata = new InformationalStruct { informationalCode = pInformational, description = pDescription };

            if (!InformationalList.Contains(newdata))
            {
                InformationalList.Add(newdata);
            }
        }

        void addNonPageError(NonPageError pNonPageErrors, string pDescription)
        {
            var newdata = new NonPageErrorsStruct { nonPageErrorsCode = pNonPageErrors, description = pDescription };

            if (!NonPageErrorsList.Contains(newdata))
            {
                NonPageErrorsList.Add(newdata);
            }
        }

        void addPageInformational(PageInformationals pPageInformationals, string pDescription)
        {
            var newdata = new PageInformationalStruct { pageInformationalCode = pPageInformationals, description = pDescription };

            if (!PageInformationalList.Contains(newdata))
            {
                PageInformationalList.Add(newdata);
            }
        }

        /// <summary>
        /// Searches by name and adds to the existing count. For example, "Lead" with 3 and then
        /// "Lead" with 4 leaves a single row of 7. The placeholder name marks that no match was
        /// found.
        /// </summary>
        void addRule(string pRuleName, uint pNewCounts)
        {
            RuleStruct existingData = new RuleStruct { ruleName = "FAKE DATA POINT" };

            foreach (var data in Rules)
            {
                if (data.ruleName == pRuleName)
                {
                    existingData = data;
                    break;
                }
            }

            // IndexOf locates the entry by value, which finds the first row equal to the one just
            // matched.
            if (existingData.ruleName != "FAKE DATA POINT")
            {
                // The entry is updated in place, so a rule keeps one line in the table.
                Rules[Rules.IndexOf(existingData)] = new RuleStruct { ruleName = pRuleName, particleCount = existingData.particleCount + pNewCounts };
            }
            else
            {
                Rules.Add(new RuleStruct { ruleName = pRuleName, particleCount = pNewCounts });
            }
        }

        void addUnknown(Unknowns pUnknowns, string pDescription)
        {
            var newdata = new UnknownStruct { unknownCode = pUnknowns, description = pDescription };

            if (!UnknownList.Contains(newdata))
            {
                UnknownList.Add(newdata);
            }
        }

        void addWarnings(Warnings pWarnings, string pDescription)
        {
            var newdata = new WarningStruct { warningCode = pWarnings, description = pDescription };

            if (!WarningList.Contains(newdata))
            {
                WarningList.Add(newdata);
            }
        }

        /// <summary>
        /// Both values are rounded to two decimals before storing, so a desired value of 1.456
        /// prints as 1.46.
        /// </summary>
        void failedSampleCurrent(float pDesired, float pDelta, string pDescription)
        {
            sampleCurrentDescription = pDescription;
            sampleCurrentDesired = (float)Math.Round(pDesired, 2);
            sampleCurrentDelta = (float)Math.Round(pDelta, 2);
            sampleCurrentFailed = true;
        }

        void emissionDrifted(int pBoundsUpper, int pBoundsLower)
        {
            // The second test is a relative change. For an initial value of 50 and a post-run
            // value of 55, it gives 5 / 50 = 0.1. Because the bound is an int, this ratio is
            // compared against a whole number. An initial value of zero makes the division produce
            // infinity or NaN. Out of bounds the drift is recorded as an error and flagged.
            if (PostRunEmission > pBoundsUpper || Math.Abs(PostRunEmission - Emissioninitial) / Emissioninitial > pBoundsLower)
            {
                addError(Errors.EmissionDrift, $"Emission drift: Initial = {Emissioninitial} Now = {PostRunEmission}");
                EmissionDriftedBool = true;
            }
        }

        #endregion

        /// <summary>
        /// Returns a two-line banner with the analysis name and the results directory. It is not
        /// part of MakeOutput, so callers fetch it separately.
        /// </summary>
        public string GetHeadingTxt()
        {
            return $"Starting {AnalysisDescription.AnalysisName}{Environment.NewLine}Results in {AFACurrentRunBaseDirectory}{Environment.NewLine}";
        }

        /// <summary>
        /// Builds the opening lines of the report. These are the informational messages, the start
        /// time and initial emission, the exceeded-maximum notice, and any FailedToFindParticles
        /// descriptions.
        /// </summary>
        List<string> createHeadingPart2()
        {
            string stubMsg = "";
            List<string> outputBuilder = new List<string>();

            // InformationalList
            if (informationalList.Count > 0)
            {
                foreach (var data in InformationalList)
                {
                    string sup = string.Empty;

                    // A description is appended after a colon only when it is non-empty, so an
                    // entry without one prints just the fixed message.
                    if (!string.IsNullOrEmpty(data.description))
                    {
                        sup = $": {data.description}";
                    }

                    switch (data.informationalCode)
                    {
                        case Informational.StartQC:
                            outputBuilder.Add("Starting quality check" + sup);
                            break;
                        case Informational.FailedQC:
                            outputBuilder.Add($"Cannot perform quality check" + sup);
                            break;
                        case Informational.CompletedQC:
                            outputBuilder.Add($"Completed quality check" + sup);
                            break;
                        case Informational.FailedAutoFocus:
                            outputBuilder.Add("Auto focus failed" + sup);
                            break;
                        case Informational.PassedAutoFocus:
                            outputBuilder.Add("Auto focus succeeded" + sup);
                            break;
                        case Informational.FailedAutoVideo:
                            outputBuilder.Add("Auto video failed to converge" + sup);
                            break;
                        case Informational.PassedAutoVideo:
                            outputBuilder.Add("Auto Video found convergence points" + sup);
                            break;
                        case Informational.ExceededMax:
                            // Kept aside instead of added here, so the notice appears after the
                            // emission lines no matter when it was recorded.
                            stubMsg = "Exceeded maximum fields criteria";
                            break;
                    }

                }
            }

            outputBuilder.Add("Beginning of TDoAnalysis");
            // The custom format gives a 12-hour time and the date, for example "2:05:09 PM on …".
            // The AM/PM designator comes from the current culture.
            outputBuilder.Add($"Starting {AnalysisDescription.AnalysisName} with field 1 at {startingTime:h:mm:ss tt' on 'MM/dd/yyyy}.");
            // The initial emission is rounded to three decimals, so 101.23456 prints as 101.235.
            outputBuilder.Add($"Initial emission: I={Math.Round(Emissioninitial, 3)} μA[{startingTime:h:mm:ss tt}]");

            if (EmissionDriftedBool)
            {
                outputBuilder.Add("Emission Drift: Initial " + PostRunEmission);
            }

            if (stubMsg != null && stubMsg != "")
            {
                outputBuilder.Add(stubMsg);
            }

            if (errorsList.Count > 0)
            {
                // ErrorList
                foreach (var data in ErrorsList)
                {
                    if (data.errorCode == Errors.FailedToFindParticles)
                    {
                        outputBuilder.Add($"{data.description}");
                    }
                }
            }

            // The interpolated format string is empty, so this adds an empty entry, which becomes
            // a blank line after the heading.
            outputBuilder.Add(string.Format($"", Environment.NewLine));

            return outputBuilder;
        }

        /// <summary>
        /// Builds the result-summary block of labeled instrument and sample fields. The labels are
        /// right-aligned with leading spaces so the "=" signs line up.
        /// </summary>
        List<string> createBody()
        {
            List<string> outputBuilder = new List<string>();
            string divider = new string('-', 66);

            outputBuilder.Add(string.Format($"{divider}"));
            outputBuilder.Add($"Result summary:");
            outputBuilder.Add($"    Data Filename = {AFACurrentRunBaseDirectory}");
            outputBuilder.Add($"      Beam Energy = {_beamEnergyKV} kV");
            // Working distance, spot, contrast and brightness use the invariant culture, so they
            // always print with a "." decimal point. Beam energy and area use the current culture.
            outputBuilder.Add($" Working Distance = {_workingDistance.ToString(CultureInfo.InvariantCulture)}");
            outputBuilder.Add($"             Spot = {_spot.ToString(CultureInfo.InvariantCulture)}");
            outputBuilder.Add($"         Detector = {AnalysisDescription.AnalysisDetector}");
            outputBuilder.Add($"         Contrast = {_contrast.ToString(CultureInfo.InvariantCulture)}");
            outputBuilder.Add($"       Brightness = {_brightness.ToString(CultureInfo.InvariantCulture)}");
            outputBuilder.Add($"             Stub = {AnalysisDescription.AnalysisStubName}");
            outputBuilder.Add($"    Sample number = {AnalysisDescription.AnalysisSampleNumber}");
            outputBuilder.Add($"      Client name = {AnalysisDescription.ClientName}");
            outputBuilder.Add($"    Client number = {AnalysisDescription.ClientNumber}");
            outputBuilder.Add($"   Project number = {AnalysisDescription.ProjectNumber}");
            outputBuilder.Add($"           Detail = {AnalysisDescription.AnalysisComment}");
            outputBuilder.Add($"      Description = {AnalysisDescription.SampleDescription}");
            outputBuilder.Add($"         Operator = {AnalysisDescription.AnalysisSEMOperator}");
            outputBuilder.Add($"       Instrument = {AnalysisDescription.AnalysisInstrument}");
            outputBuilder.Add($"             Area = {AreaScanned} mm²");
            outputBuilder.Add($"     Sample Group = {AnalysisDescription.SampleGroup}");
            outputBuilder.Add($"");

            return outputBuilder;
        }

        /// <summary>
        /// Copies the rules and sorts them by descending particle count before printing a numbered
        /// table.
        /// </summary>
        List<string> createParticleRuleTable()
        {
            List<string> outputBuilder = new List<string>();

            List<RuleStruct> tempRulesList = new List<RuleStruct>(), orderedRulesList = new List<RuleStruct>();

            foreach (var data in Rules)
            {
                tempRulesList.Add(data);
            }

            RuleStruct compare = new RuleStruct { ruleName = "SHOULD NEVER BE PRESENT", particleCount = 0 };

            // The sort is a selection sort. Each pass takes the highest remaining count and
            // removes it from the working copy. Because the test is >=, the last of several equal
            // counts wins. For example, A=5, B=9, C=5 sorts as B, C, A: the first pass ends on B,
            // and in the second pass C replaces A because 5 >= 5.
            for (int k = 0; k < Rules.Count; k++)
            {
                // The starting candidate has count 0, so even a row with a count of 0 is picked.
                // Each pass therefore moves exactly one row.
                compare = new RuleStruct { particleCount = 0 };

                for (int m = 0; m < tempRulesList.Count; m++)
                {
                    if (tempRulesList[m].particleCount >= compare.particleCount)
                    {
                        compare = tempRulesList[m];
                    }
                }

                orderedRulesList.Add(compare);
                // Remove deletes the first element equal in value, which is the element just
                // selected.
                tempRulesList.Remove(compare);
            }

            outputBuilder.Add(string.Format($"Particle count by class:"));
            outputBuilder.Add(string.Format($"#\t\t\t\tRule Name\t\t\t\tCount"));

            foreach (var data in orderedRulesList)
            {
                int numberTabsDropped = 0;
                // Rows are numbered from 0 by position in the sorted list. IndexOf returns the
                // first equal entry, so two identical rows would show the same number.
                int numberLength = orderedRulesList.IndexOf(data).ToString().Length;

                // Fewer tabs are used as the row number grows, so the name column stays roughly
                // aligned. Each step of 7 characters drops one of the 4 tabs.
                if (numberLength >= 21)
                {
                    numberTabsDropped = 3;
                }
                else if (numberLength >= 14)
                {
                    numberTabsDropped = 2;
                }
                else if (numberLength >= 7)
                {
                    numberTabsDropped = 1;
                }

                int nameTabsDropped = 0;

                // The same idea applies to the name, starting from 5 tabs. For example,
                // "Unclassified" has 12 characters, so one tab is dropped and 4 remain. Names of
                // 28 characters or more always get a single tab.
                if (data.ruleName.Length >= 28)
                {
                    nameTabsDropped = 4;
                }
                else if (data.ruleName.Length >= 21)
                {
                    nameTabsDropped = 3;
                }
                else if (data.ruleName.Length >= 14)
                {
                    nameTabsDropped = 2;
                }
                else if (data.ruleName.Length >= 7)
                {
                    nameTabsDropped = 1;
                }

                outputBuilder.Add(string.Format("{0}{3}{1}{4}{2}", orderedRulesList.IndexOf(data), data.ruleName, data.particleCount, new string('\t', 4 - numberTabsDropped), new string('\t', 5 - nameTabsDropped)));
            }

            return outputBuilder;
        }

        /// <summary>
        /// Builds the totals, then the WARNING, completion, NOTIFICATION, ERROR and fatal sections,
        /// in that order. Building it clears the recorded sample-current failure.
        /// </summary>
        List<string> createFooter()
        {
            uint sum = 0, unclassified = 0;
            string divider = new string('-', 66);
            List<string> outputBuilder = new List<string>();

            if (Rules.Count > 0)
            {
                foreach (var data in Rules)
                {
                    // The sum is a uint and wraps around silently if the counts together exceed
                    // its range.
                    sum += data.particleCount;

                    // Only a class named exactly "Unclassified" is counted here, and its particles
                    // are also included in the overall sum.
                    if (data.ruleName == "Unclassified")
                    {
                        unclassified += data.particleCount;
                    }
                }
            }
            outputBuilder.Add(string.Format($"{divider}"));
            outputBuilder.Add(string.Format($"Total{new string('\t', 4)}All Classes{new string('\t', 4)}{sum}"));

            if (unclassified > 0)
            {
                outputBuilder.Add(string.Format($"Total{new string(' ', 25)}Unclassified{new string(' ', 18)}{unclassified}"));
            }

            if (numOfUnexpected > 0)
            {
                outputBuilder.Add(string.Format($"Total{new string(' ', 25)}Unexpected Problems{new string(' ', 11)}{numOfUnexpected}"));
            }

            outputBuilder.Add(string.Format($"{divider}"));

            if (warningList.Count > 0)
            {
                outputBuilder.Add(string.Format($"WARNING: "));
            }

            foreach (var data in warningList)
            {
                string sup = string.Empty;
                sup = $": {data.description}";

                switch (data.warningCode)
                {
                    case Warnings.DoStageFieldException:
                        outputBuilder.Add("Failed in DoStageField" + sup);
                        break;
                    case Warnings.UnknownTokenType:
                        outputBuilder.Add("Unknown token type" + sup);
                        break;
                    // One Invalidation warning prints every stored invalidation. If that warning
                    // was recorded twice with different descriptions, the full list is printed
                    // twice.
                    case Warnings.Invalidation:
                        // InvalidationList
                        foreach (var sdata in InvalidationList)
                        {
                            sup = string.Empty;
                            sup = $": {sdata.description}";

                            switch (sdata.invalidation)
                            {
                                case Invalidation.StageNotPresent:
                                    outputBuilder.Add($"There is no stage" + sup);
                                    break;
                                case Invalidation.NoAnalysesConfigured:
                                    outputBuilder.Add($"There are no analyses configured" + sup);
                                    break;
                                case Invalidation.StageConfigNotPresent:
                                    outputBuilder.Add($"The stage condifguration file does not exist" + sup);
                                    break;
                                case Invalidation.StageConfigInvalid:
                                    outputBuilder.Add($"The stage configuration file may not be valid" + sup);
                                    break;
                                case Invalidation.InvalidAnalysisNameCharacter:
                                    outputBuilder.Add($"Invalid character [''<'', ''>'', ''\\''] found in name of analysis - " + AnalysisDescription.AnalysisName + sup);
                                    break;
                                case Invalidation.DuplicateAnalysisName:
                                    outputBuilder.Add($"Duplicate analysis names are not permitted " + AnalysisDescription.AnalysisName + sup);
                                    break;
                            }
                        }
                        break;
                }
            }

            // The completion line uses finishedTime, so RunFinished should be set before the
            // report is built. The description is appended only when it is non-null and non-empty.
            if (pageInformationalList.Count > 0)
            {
                foreach (var data in PageInformationalList)
                {
                    if (data.pageInformationalCode == PageInformationals.AnalysisCompleted)
                    {
                        outputBuilder.Add(AnalysisDescription.AnalysisName + " completed successfully at " + finishedTime.ToString("h:mm:ss tt' on 'MM/dd/yyyy") + (data.description != null && !data.description.Equals(string.Empty) ? ": " + data.description : string.Empty));
                    }
                }
            }

            // The header is printed when there are non-page errors or unknowns, or when more than
            // one page informational is recorded. A single page informational alone does not print
            // it.
            if (nonPageErrorsList.Count > 0 || pageInformationalList.Count > 1 || unknownList.Count > 0)
            {
                outputBuilder.Add(string.Format($"NOTIFICATION: "));
            }

            if (nonPageErrorsList.Count > 0)
            {
                // NonPageErrors;
                foreach (var data in NonPageErrorsList)
                {
                    switch (data.nonPageErrorsCode)
                    {
                        case NonPageError.FailedAutoVideo:
                            outputBuilder.Add("Failed in PerformAutoVideo: " + data.description);
                            break;
                        case NonPageError.FailedAutoFocus:
                            outputBuilder.Add("Failed in PerformAutoFocus: " + data.description);
                            break;
                        case NonPageError.FailedDoStageField:
                            outputBuilder.Add("Failed in DoStageField: " + data.description);
                            break;
                        case NonPageError.FailedGoToStub:
                            outputBuilder.Add("Failed in PerformGoToStub: " + data.description);
                            break;
                        case NonPageError.FailedGunAlign:
                            outputBuilder.Add("Failed in PerformPrepareGunAlignAndEDX: " + data.description);
                            break;
                        case NonPageError.FailedMoveToTile:
                            outputBuilder.Add("Error in MoveToTile: " + data.description);
                            break;
                        case NonPageError.FailedOnTVMEvent:
                            outputBuilder.Add("Failed in OnTVMEvent: " + data.description);
                            break;
                        case NonPageError.FailedTDoAnalysisParticleCount:
                            outputBuilder.Add("Failed in TDoAnalysis.ParticleCount: " + data.description);
                            break;
                    }
                }
            }

            if (pageInformationalList.Count > 0)
            {
                foreach (var data in PageInformationalList)
                {
                    switch (data.pageInformationalCode)
                    {
                        // Paused and terminated lines are stamped with the clock time at the
                        // moment the report is built, not when the event was recorded. The hour
                        // expression maps the 24-hour clock to 12-hour form: hour 0 gives
                        // (0+11)%12+1 = 12, and hour 13 gives (13+11)%12+1 = 1. Minutes and
                        // seconds are padded to two digits, but month and day are not.
                        case PageInformationals.AnalysisPaused:
                            outputBuilder.Add(AnalysisDescription.AnalysisName + " paused at "
                                + ((DateTime.Now.Hour + 11) % 12 + 1).ToString()
                                + ":" + (DateTime.Now.Minute < 10 ? string.Format("0{0}", DateTime.Now.Minute).ToString() : DateTime.Now.Minute.ToString())
                                + ":" + (DateTime.Now.Second < 10 ? string.Format("0{0}", DateTime.Now.Second).ToString() : DateTime.Now.Second.ToString())
                                + " " + (DateTime.Now.Hour < 12 ? "AM" : "PM")
                                + " on " + DateTime.Now.Month.ToString() + "/" + DateTime.Now.Day.ToString() + "/" + DateTime.Now.Year.ToString()
                                + ": " + data.description);
                            break;
                        case PageInformationals.AnalysisTerminated:
                            outputBuilder.Add(AnalysisDescription.AnalysisName + " terminated at "
                                + ((DateTime.Now.Hour + 11) % 12 + 1).ToString()
                                + ":" + (DateTime.Now.Minute < 10 ? string.Format("0{0}", DateTime.Now.Minute).ToString() : DateTime.Now.Minute.ToString())
                                + ":" + (DateTime.Now.Second < 10 ? string.Format("0{0}", DateTime.Now.Second).ToString() : DateTime.Now.Second.ToString())
                                + " " + ((DateTime.Now.Hour < 12) ? "AM" : "PM")
                                + " on " + DateTime.Now.Month.ToString() + "/" + DateTime.Now.Day.ToString() + "/" + DateTime.Now.Year.ToString()
                                + ": " + data.description);
                            break;
                        case PageInformationals.SinceLastParticelCount:
                            // If the registry subkey is missing, afaKey is null and the
                            // null-conditional call yields null. That concatenates as an empty
                            // string, so the line reads "Over  seconds…". The using statement
                            // accepts a null key.
                            using (var afaKey = key.OpenSubKey(@"\Software\Aspex\AFA\"))
                            {
                                outputBuilder.Add("Over " + afaKey?.GetValue("TimeOut") + " seconds since the last particle was recorded: " + data.description);
                            }
                            break;
                        case PageInformationals.None:
                            outputBuilder.Add($"{data.description}");
                            break;
                    }
                }
            }

            if (unknownList.Count > 0)
            {
                // UnknownList
                foreach (var data in UnknownList)
                {
                    switch (data.unknownCode)
                    {
                        case Unknowns.UnexpectedParticle:
                            outputBuilder.Add("Unexpected: " + data.description);
                            break;
                    }
                }
            }

            if (errorsList.Count > 0)
            {
                // Any stored error prints this header. Only the two codes below add a line under
                // it.
                outputBuilder.Add(string.Format($"ERROR: "));
            }

            foreach (var data in ErrorsList)
            {
                switch (data.errorCode)
                {
                    case Errors.InvalidTileSet:
                        outputBuilder.Add($": {data.description}");
                        break;
                    case Errors.UnanticipatedState:
                        outputBuilder.Add("Unanticipated stat in " + AnalysisDescription.AnalysisName + ": " + data.description);
                        break;
                }
            }

            if (fatalErrorsList.Count > 0)
            {
                outputBuilder.Add(string.Format($"******* FATAL ERROR *********"));

                // FatalErrorsList
                foreach (var data in FatalErrorsList)
                {
                    switch (data.fatalErrorCode)
                    {
                        case FatalErrors.FatalErrorOnClearStatistics:
                            outputBuilder.Add("Error in ClearStatistics: " + data.description);
                            break;
                        case FatalErrors.FatalErrorOnDoAutoAlignGuncap:
                            outputBuilder.Add("Error in DoAutoAlignGuncap: " + data.description);
                            break;
                        case FatalErrors.FatalErrorOnSaveQCToFile:
                            outputBuilder.Add("Error saving EDXQC to database: " + data.description);
                            break;
                        case FatalErrors.FatalErrorOnAutoVideo:
                            outputBuilder.Add("AutoVideo failed to converge: " + data.description);
                            break;
                        case FatalErrors.FatalErrorOnSetFilamentDrive:
                            outputBuilder.Add("Error in SetFilamentDrive: " + data.description);
                            break;
                    }
                }
            }

            // The flag and description are cleared after printing. A second report built without a
            // new failure will therefore not repeat this line.
            if (sampleCurrentFailed)
            {
                outputBuilder.Add("Failed to set sample current to " + sampleCurrentDesired.ToString() + " ± " + sampleCurrentDelta.ToString() + ": " + sampleCurrentDescription);
                sampleCurrentFailed = false;
                sampleCurrentDescription = "";
            }

            // The closing banner matches the opening one, so fatal messages are framed on both
            // sides.
            if (fatalErrorsList.Count != 0)
            {
                outputBuilder.Add(string.Format($"******* FATAL ERROR *********"));
            }

            return outputBuilder;
        }

        /// <summary>
        /// Builds all four sections first and then joins them in report order. Any null line
        /// becomes an empty string so that AppendLine receives text.
        /// </summary>
        List<string> MakeOutput()
        {
            List<string> outputBuilder = new List<string>();

            var headingPart2 = createHeadingPart2();
            var bodyPart = createBody();
            var particlePart = createParticleRuleTable();
            var Footer = createFooter();

            outputBuilder.AddRange(headingPart2.Select((ind) => { return ind ?? ""; }));
            outputBuilder.AddRange(bodyPart.Select((ind) => { return ind ?? ""; }));
            outputBuilder.AddRange(particlePart.Select((ind) => { return ind ?? ""; }));
            outputBuilder.AddRange(Footer.Select((ind) => { return ind ?? ""; }));

            return outputBuilder;
        }

        /// <summary>
        /// Call this at the start of the run. It stamps the start time and takes the filament
        /// emission as the initial value, which also updates the drift flag through the
        /// Emissioninitial setter.
        /// </summary>
        public void Start(Aspex.Internal.SDK.VirtualDevices.VirtualDeviceTree vdTree)
        {
            startingTime = DateTime.Now;
            Emissioninitial = vdTree.VirtualSEM.Imaging.Optics.TungstenFilament.Emission.EngineValue.Quantity;
        }

        /// <summary>
        /// Rebuilds the whole report from current state on each call, with one line per entry and
        /// separated by Environment.NewLine. Each call resets the sample-current failure, so the
        /// output can differ between calls.
        /// </summary>
        public string GetProgressTxt()
        {
            StringBuilder outputBuilder = new StringBuilder();

            foreach (var data in MakeOutput())
            {
                outputBuilder.AppendLine(data);
            }

            return outputBuilder.ToString();
        }

        /// <summary>
        /// Replaces every rule row with the given classes. Counts built up through AddData(string,
        /// uint) before this call are discarded.
        /// </summary>
        public void SetAnalyzedClasses(IEnumerable<RuleStruct> foundParticleClasses)
        {
            Rules.Clear();

            foreach (var data in foundParticleClasses)
            {
                Rules.Add(data);
            }

            return;
        }

        public void UpdateDataFromVdTree(Aspex.Internal.SDK.VirtualDevices.VirtualDeviceTree vdTree)
        {
            // The engine value is divided by 1000 so the summary can print it with "kV". For
            // example, 20000 becomes 20.
            _beamEnergyKV = vdTree.VirtualSEM.Imaging.Optics.TungstenFilament.BeamEnergy.EngineValue.Quantity / 1000f;
            _workingDistance = vdTree.VirtualSEM.Imaging.Optics.WorkingDistance.EngineValue.Quantity;
            _spot = vdTree.VirtualSEM.Imaging.Optics.COSpot.EngineValue.Quantity;
            // The comparison with "BSED" is ordinal and case-sensitive. An exact match reads
            // contrast and brightness from the backscatter mixer, and any other detector name
            // reads them from the secondary-electron mixer.
            _contrast = AnalysisDescription.AnalysisDetector.Equals("BSED") ?
                vdTree.VirtualSEM.Imaging.Mixer.QuadBackscatter.BSContrast.EngineValue.Quantity : vdTree.VirtualSEM.Imaging.Mixer.Secondary.SEContrast.EngineValue.Quantity;
            _brightness = AnalysisDescription.AnalysisDetector.Equals("BSED") ?
                vdTree.VirtualSEM.Imaging.Mixer.QuadBackscatter.BSBrightness.EngineValue.Quantity : vdTree.VirtualSEM.Imaging.Mixer.Secondary.SEBrightness.EngineValue.Quantity;
            PostRunEmission = vdTree.VirtualSEM.Imaging.Optics.TungstenFilament.Emission.EngineValue.Quantity;
            // This sets the drift flag by plain inequality, replacing any result from the bounds
            // check in emissionDrifted. Unlike the Emissioninitial setter, it goes through the
            // property and raises a notification.
            EmissionDriftedBool = Emissioninitial != PostRunEmission;
        }
    }
}
#pragma warning restore CS0436 // Type conflicts with imported type
