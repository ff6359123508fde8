/*
 * Binds an analyze-stage-point task to its WPF editor, so that checkboxes, radio buttons, file
 * buttons and the technique choice write straight into the task object. The constructor builds two
 * threshold wrappers from the task and the virtual operator's feature-analysis thresholds, which
 * are then pushed to the device tree and hooked on Loaded and unhooked on Unloaded. Setting the
 * technique fills the EDS raster list from one of two enums. Selecting the detection or EDS tab
 * sends a message through the messaging manager the control subscribes to. Brightness and contrast
 * use -1 as a default marker that the display text follows.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Aspex.Internal.SDK.VirtualDevices;
using Microsoft.Extensions.Logging;
using UserControlMessaging;
using ThermoScientific.AFA.Enums;
using ThermoScientific.EDS;

namespace RAFA.Tasks
{
    /// <summary>
    /// Interaction logic for AnalyzeStagePointTaskGUI.xaml
    /// </summary>
    public partial class AnalyzeStagePointTaskGUI : UserControl, IMessagingSubscriber, INotifyPropertyChanged
    {
        /// <summary>
        /// Owner that supplies the device tree read for thresholds, brightness, contrast and
        /// display width.
        /// </summary>
        private readonly ITaskGUIParent _parent;
        private readonly AnalyzeStagePointTask _task;
        /// <summary>
        /// Enum values are read once in the constructor and reused each time the raster list is
        /// rebuilt.
        /// </summary>
        private readonly RcaRasterMode[] _rcaRasterModes;
        private readonly CfaRasterMode[] _cfaRasterModes;
        /// <summary>
        /// Backing list for the EDS raster choices; it is replaced as a whole, never edited in
        /// place.
        /// </summary>
        private ObservableCollection<string> _obsEdsRaster;
        /// <summary>
        /// 1 selects the RCA raster list; any other value falls to the CFA list in
        /// TogglTechniqueMode.
        /// </summary>
        private uint _afaTechnique;
        private bool _techniqueIsRca;
        private bool _techniqueIsCfa;
        /// <summary>
        /// Search thresholds pair the task's SearchThreshold with the particle-search lower and
        /// upper thresholds; measure thresholds pair MeasureThreshold with the rotating-chords
        /// ones.
        /// </summary>
        private readonly ThresholdVDTreeWrapper _searchWrapper;
        private readonly ThresholdVDTreeWrapper _measureWrapper;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public AnalyzeStagePointTask Task => _task;

        /// <summary>
        /// Order matters: wrappers and AfaTechnique are set before InitializeComponent, so
        /// ObsEdsRaster already holds a list when the XAML bindings first read it.
        /// </summary>
        public AnalyzeStagePointTaskGUI(AnalyzeStagePointTask task, ITaskGUIParent parent)
        {
            _task = task;
            _parent = parent;
            _rcaRasterModes = (RcaRasterMode[])Enum.GetValues(typeof(RcaRasterMode));
            _cfaRasterModes = (CfaRasterMode[])Enum.GetValues(typeof(CfaRasterMode));
            var afa = parent.VDTree.VirtualOperator.AutomatedFeatureAnalysis;
            _searchWrapper = new ThresholdVDTreeWrapper(task.SearchThreshold, afa.ParticleSearch.LowerThreshold, afa.ParticleSearch.UpperThreshold);
            _measureWrapper = new ThresholdVDTreeWrapper(task.MeasureThreshold, afa.RotatingChords.LowerThreshold, afa.RotatingChords.UpperThreshold);
            // HorizFieldSize is passed as a method, not a value, so the wrapper can read the
            // current display width whenever it calls it.
            FieldSizeWrapper = new AFAFieldSizeWrapper(task, HorizFieldSize);
            // Goes through the property setter, which raises change notice and builds the raster
            // list for the engine's current technique.
            AfaTechnique = afa.Technique.EnginePos;
            InitializeComponent();
            Loaded += AnalyzeStagePointTaskGUI_Loaded;
            Unloaded += OnUnloaded;
            // Registers this control with the shared messaging manager; Send below raises
            // SendMessage.
            MessagingManager.Instance.Subscribe(this);
        }

        public ObservableCollection<string> ObsEdsRaster
        {
            get => _obsEdsRaster;
            set
            {
                // Setting a new collection raises ObsEdsRaster, so bound controls swap to the new
                // list rather than watching item changes.
                _obsEdsRaster = value;
                OnPropertyChanged(nameof(ObsEdsRaster));
            }
        }
        /// <summary>
        /// Example: setting 1 calls TogglTechniqueMode(1, true), which sets TechniqueIsRca to true;
        /// that setter calls TogglTechniqueMode(1, false), which builds the RCA list without
        /// touching a flag again, so the recursion stops after one level and the list is set twice.
        /// </summary>
        public uint AfaTechnique
        {
            get => _afaTechnique;
            set
            {
                _afaTechnique = value;
                OnPropertyChanged(nameof(AfaTechnique));
                TogglTechniqueMode(_afaTechnique, true);
            }
        }

        /// <summary>
        /// Setting true rebuilds the RCA list; setting false does nothing beyond the change notice,
        /// and neither case changes TechniqueIsCfa or AfaTechnique.
        /// </summary>
        public bool TechniqueIsRca
        {
            get => _techniqueIsRca;
            set
            {
                _techniqueIsRca = value;
                OnPropertyChanged(nameof(TechniqueIsRca));
                if (_techniqueIsRca)
                {
                    TogglTechniqueMode(1u, false);
                }
            }
        }

        /// <summary>
        /// Mirror of TechniqueIsRca: true rebuilds the CFA list, false only raises the change
        /// notice.
        /// </summary>
        public bool TechniqueIsCfa
        {
            get => _techniqueIsCfa;
            set
            {
                _techniqueIsCfa = value; 
                OnPropertyChanged(nameof(TechniqueIsCfa));
                if (_techniqueIsCfa)
                {
                    TogglTechniqueMode(0u, false);
                }
            }
        }

        public ThresholdVDTreeWrapper SearchWrapper => _searchWrapper;

        public ThresholdVDTreeWrapper MeasureWrapper => _measureWrapper;

        public AFAFieldSizeWrapper FieldSizeWrapper { get; private set; }

        /// <summary>
        /// Undoes the handler registration made in the Loaded handler, so each load and unload pair
        /// leaves no device-tree handlers on the wrappers.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs routedEventArgs)
        {
            _searchWrapper.UnregisterVDTreeHandlers();
            _measureWrapper.UnregisterVDTreeHandlers();

            
        }

        /// <summary>
        /// Runs after the named controls exist, so the brightness, contrast and DPerp controls can
        /// be written here.
        /// </summary>
        private void AnalyzeStagePointTaskGUI_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateBrightnessAndContrastGUI();

            // The task's thresholds are pushed to the device tree before the handlers are hooked.
            _searchWrapper.CopyThresholdsToVDTree();
            _measureWrapper.CopyThresholdsToVDTree();

            _searchWrapper.RegisterVDTreeHandlers();
            _measureWrapper.RegisterVDTreeHandlers();

            // Setting IsChecked to true raises that radio button's Checked handler, which writes
            // the same DPerpStyle back to the task; any style other than Classic shows as MIC.
            if (_task.DPerpStyle == (uint)DPerpStyle.Classic)
                DPerpClassicRadioBtn.IsChecked = true;
            else
            {
                DPerpClassicRadioBtn.IsChecked = false;
                DPerpMICRadioBtn.IsChecked = true;
            }

            // Raised so bindings on Task re-read all task values once the control is loaded.
            OnPropertyChanged(nameof(Task));
        }

       
        private void btnMorphologyLoadRuleFile_Click(object sender, RoutedEventArgs e)
        {
            // Nothing changes if the dialog returns no value.
            var ruleFile = AfaTaskHelpers.OpenRuleFile();
            if (ruleFile.HasValue)
            {
                Task.SetMorphologyFileName(ruleFile.Value);
            }
        }

        private void btnMorphologyEditRuleFile_Click(object sender, RoutedEventArgs e)
        {
            AfaTaskHelpers.OpenRuleEditor(Task.MorphologyFileName);
        }


        private void btnMorphologyClearRuleFile_Click(object sender, RoutedEventArgs e)
        {
            // Acts only when a morphology file is set; the text box is cleared here directly as
            // well as the task field.
            if (_task.MorphologyFileName != string.Empty)
            {
                txbMorphologyFile.Text = "";
                _task.MorphologyFileName = string.Empty;
            }
        }

        

        private void btnEDSLoadVectorFile_Click(object sender, RoutedEventArgs e)
        {
            // The task is updated only when a file was chosen; cancelling leaves the current
            // vector file as it is.
            var vectorFile = AfaTaskHelpers.OpenVectorFile();
            if (vectorFile.HasValue)
            {
                Task.SetEDSVectorFileName(vectorFile.Value);
            }
        }

        private void btnEDSRemoveVectorFile_Click(object sender, RoutedEventArgs e)
        {
            // Acts only when a vector file name is present.
            if (_task.VectorFileName != string.Empty)
                _task.VectorFileName = "null";
        }


        private void btnEDSLoadClassificationFile_Click(object sender, RoutedEventArgs e)
        {
            var ruleFile = AfaTaskHelpers.OpenRuleFile();
            if (ruleFile.HasValue)
            {
                Task.SetClassRuleFileName(ruleFile.Value);
            }
        }

        private void btnEDSEditClassificationFile_Click(object sender, RoutedEventArgs e)
        {
            AfaTaskHelpers.OpenRuleEditor(Task.ClassRuleFileName);
        }

        private void btnEDSRemoveClassificationFile_Click(object sender, RoutedEventArgs e)
        {
            // Acts only when a classification rule file name is present.
            if (_task.ClassRuleFileName != string.Empty)
                _task.ClassRuleFileName = "null";
        }

        private void LoadFromTemplate(object sender, RoutedEventArgs e)
        {
            var oDialog = new System.Windows.Forms.OpenFileDialog();
            // The localized filter text is joined to the .atp pattern; the dialog opens with
            // "default" as its file name.
            oDialog.Filter = RAFA.Properties.Resources.AnalyzeStagePointTaskGUI_OpenFileDialog_Filter + " | *.atp";
            oDialog.RestoreDirectory = true;
            oDialog.FileName = "default";            
            if (oDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (oDialog.FileName != "")
                {
                    // An empty name skips the load, but the description fields below are still
                    // blanked.
                    _task.LoadFromTemplate(oDialog.FileName);
                }
                // Runs after the load, so whatever the template set for description, sample data
                // and comment is overwritten with empty strings.
                _task.Description = "";
                _task.SampleDescription = "";
                _task.SampleGroup = "";
                _task.SampleNumber = "";
                _task.Comment = "";         
            }
        }      


        // ******************** Particle descriptors

        private void chkDMax_Checked(object sender, RoutedEventArgs e)
        {
            // Each checkbox pair below sets or clears one Use flag on the task; AllToggle_Click
            // writes the same sixteen flags directly.
            _task.DMaxUse = true;
        }

        private void chkDMax_Unchecked(object sender, RoutedEventArgs e)
        {
            _task.DMaxUse = false;
        }

        private void chkDMin_Checked(object sender, RoutedEventArgs e)
        {
            _task.DMinUse = true;
        }

        private void chkDMin_Unchecked(object sender, RoutedEventArgs e)
        {
            _task.DMinUse = false;
        }

        private void chkDAvg_Checked(object sender, RoutedEventArgs e)
        {
            _task.DAverageUse = true;
        }

        private void chkDAvg_Unchecked(object sender, RoutedEventArgs e)
        {
            _task.DAverageUse = false;
        }

        private void chkDPerp_Checked(object sender, RoutedEventArgs e)
        {
            _task.DPerpUse = true;
        }

        private void chkDPerp_Unchecked(object sender, RoutedEventArgs e)
        {
            _task.DPerpUse = false;
        }

        private void chkRoundness_Checked(object sender, RoutedEventArgs e)
        {
            _task.RoundnessUse = true;
        }

        private void chkRoundness_Unchecked(object sender, RoutedEventArgs e)
        {
            _task.RoundnessUse = false;
        }

        private void chkOrientation_Checked(object sender, RoutedEventArgs e)
        {
            _task.OrientationUse = true;
        }

        private void chkOrientation_Unchecked(object sender, RoutedEventArgs e)
        {
            _task.OrientationUse = false;            
        }

        private void chkArea_Checked(object sender, RoutedEventArgs e)
        {
            _task.AreaUse = true;
        }

        private void chkArea_Unchecked(object sender, RoutedEventArgs e)
        {
            _task.AreaUse = false;
        }
        
        private void chkVoidStats_Checked(object sender, RoutedEventArgs e)
        {
            _task.VoidStatsUse = true;
        }

        private void chkVoidStats_Unchecked(object sender, RoutedEventArgs e)
        {
            _task.VoidStatsUse = false;
        }

        private void chkEquicircular_Checked(object sender, RoutedEventArgs e)
        {
            _task.EquicircularUse = true;
        }

        private void chkEquicircular_Unchecked(object sender, RoutedEventArgs e)
        {
            _task.EquicircularUse = false;           
        }

        private void chkHullArea_Checked(object sender, RoutedEventArgs e)
        {
            _task.HullAreaUse = true;
        }

        private void chkHullArea_Unchecked(object sender, RoutedEventArgs e)
        {
            _task.HullAreaUse = false;
        }

        private void chkHullPerim_Checked(object sender, RoutedEventArgs e)
        {
            _task.HullPerimeterUse = true;
        }

        private void chkHullPerim_Unchecked(object sender, RoutedEventArgs e)
        {
            _task.HullPerimeterUse = false;
        }

        private void chkSkeletonLength_Checked(object sender, RoutedEventArgs e)
        {
            _task.SkeletonLengthUse = true;
        }

        private void chkSkeletonLength_Unchecked(object sender, RoutedEventArgs e)
        {
            _task.SkeletonLengthUse = false;
        }

        private void chkEdgeRoughness_Checked(object sender, RoutedEventArgs e)
        {
            _task.EdgeRoughnessUse = true;
        }

        private void chkEdgeRoughness_Unchecked(object sender, RoutedEventArgs e)
        {
            _task.EdgeRoughnessUse = false;
        }

        private void chkPerimeterLength_Checked(object sender, RoutedEventArgs e)
        {
            _task.PerimeterLengthUse = true;
        }

        private void chkPerimeterLength_Unchecked(object sender, RoutedEventArgs e)
        {
            _task.PerimeterLengthUse = false;
        }

        private void chkFormFactor_Checked(object sender, RoutedEventArgs e)
        {
            _task.FormFactorUse = true;
        }

        private void chkFormFactor_Unchecked(object sender, RoutedEventArgs e)
        {
            _task.FormFactorUse = false;
        }
        
        private void chkIntensityStats_Checked(object sender, RoutedEventArgs e)
        {
            _task.IntensityStatsUse = true;
        }

        private void chkIntensityStats_Unchecked(object sender, RoutedEventArgs e)
        {
            _task.IntensityStatsUse = false;
        }

        /// <summary>
        /// Starts false, so the first click runs the unselect branch; it flips after every click,
        /// whatever the branch.
        /// </summary>
        private bool btnAllToggle;
        /// <summary>
        /// Example: first click sets all sixteen Use flags false and labels the button Select All,
        /// then the field becomes true; the second click sets them all true and labels it Unselect
        /// All. The label is only changed here.
        /// </summary>
        private void AllToggle_Click(object sender, RoutedEventArgs e)
        {
            if (btnAllToggle)
            {
                // Select all
                _task.IntensityStatsUse = true;
                _task.FormFactorUse = true;
                _task.PerimeterLengthUse = true;
                _task.EdgeRoughnessUse = true;
                _task.SkeletonLengthUse = true;
                _task.HullPerimeterUse = true;
                _task.HullAreaUse = true;
                _task.EquicircularUse = true;
                _task.VoidStatsUse = true;
                _task.AreaUse = true;
                _task.OrientationUse = true;
                _task.RoundnessUse = true;
                _task.DPerpUse = true;
                _task.DAverageUse = true;
                _task.DMinUse = true;
                _task.DMaxUse = true;

                ((Button)sender).Content = RAFA.Properties.Resources.BtnUnselectAll_Content;
            }
            else
            {
                // Unselect All
                _task.IntensityStatsUse = false;
                _task.FormFactorUse = false;
                _task.PerimeterLengthUse = false;
                _task.EdgeRoughnessUse = false;
                _task.SkeletonLengthUse = false;
                _task.HullPerimeterUse = false;
                _task.HullAreaUse = false;
                _task.EquicircularUse = false;
                _task.VoidStatsUse = false;
                _task.AreaUse = false;
                _task.OrientationUse = false;
                _task.RoundnessUse = false;
                _task.DPerpUse = false;
                _task.DAverageUse = false;
                _task.DMinUse = false;
                _task.DMaxUse = false;

                ((Button)sender).Content = RAFA.Properties.Resources.BtnSelectAll_Content;
            }

            btnAllToggle = !btnAllToggle;
        }


        private void btnDefault_Click(object sender, RoutedEventArgs e)
        {
            // -1 marks brightness and contrast as default; FBrightness and FContrast are left as
            // they were.
            Task.Contrast = -1;
            Task.Brightness = -1;
            txtContrast.Text = RAFA.Properties.Resources.BtnDefault_Content;
            txtBrightness.Text = RAFA.Properties.Resources.BtnDefault_Content;
        }

        private void btnCurrent_Click(object sender, RoutedEventArgs e)
        {
            // The engine positions are cast to int for Contrast and Brightness, while the engine
            // quantities go to FContrast and FBrightness and drive the text.
            Task.Contrast = (int)_parent.VDTree.VirtualSEM.Imaging.Mixer.QuadBackscatter.BSContrast.EnginePos;
            Task.Brightness = (int)_parent.VDTree.VirtualSEM.Imaging.Mixer.QuadBackscatter.BSBrightness.EnginePos;
            Task.FBrightness = _parent.VDTree.VirtualSEM.Imaging.Mixer.QuadBackscatter.BSBrightness.EngineValue.Quantity;
            Task.FContrast = _parent.VDTree.VirtualSEM.Imaging.Mixer.QuadBackscatter.BSContrast.EngineValue.Quantity;
            // Shown to two decimals with a percent sign; for example 42.5 becomes 42.50%.
            txtContrast.Text = string.Format("{0:0.00}%", _parent.VDTree.VirtualSEM.Imaging.Mixer.QuadBackscatter.BSContrast.EngineValue.Quantity);
            txtBrightness.Text = string.Format("{0:0.00}%", _parent.VDTree.VirtualSEM.Imaging.Mixer.QuadBackscatter.BSBrightness.EngineValue.Quantity);
        }

        /// <summary>
        /// Only Contrast is tested: when it is -1 both texts show the default label, otherwise both
        /// show their stored quantities, so a -1 Brightness alone is not shown as default.
        /// </summary>
        private void UpdateBrightnessAndContrastGUI()
        {
            if (Task.Contrast == -1)
            {
                txtContrast.Text = RAFA.Properties.Resources.BtnDefault_Content;
                txtBrightness.Text = RAFA.Properties.Resources.BtnDefault_Content;
            }
            else
            {
                txtContrast.Text = string.Format("{0:0.00}%", Task.FContrast);
                txtBrightness.Text = string.Format("{0:0.00}%", Task.FBrightness);
            }
        }

        /// <summary>
        /// Implementation of IMessagingSubscriber.SendMessage event
        /// </summary>
        public event MessageSentEventHandler SendMessage;

        /// <summary>
        /// Implementation of IMessagingSubscriber.ReceiveMessage
        /// </summary>
        public void ReceiveMessage(object sender, MessagingEventArgs args)
        {
            
        }

        /// <summary>
        /// Wrapper to send messages to app
        /// </summary>
        protected void Send(MessagingType messageType, object data)
        {
            var messagingEventArgs = new MessagingEventArgs(messageType, data);

            // The handler is copied to a local first, so one removed between the null check and
            // the call cannot cause a null invocation.
            var sendMessage = SendMessage;
            if (sendMessage != null)
                sendMessage(this, messagingEventArgs);
        }

        /// <summary>
        /// Detection tab takes precedence over EDS; if neither tab is selected, or either tab field
        /// is still null, no message is sent.
        /// </summary>
        private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Breakdown the case where the "Detection" tab is selected
            if (DetectionTabItem != null && EdsTabItem != null)
            {
                if (DetectionTabItem.IsSelected)
                {
                    Send(MessagingType.LiveParticleMapGUI, null);
                    return;
                }

                // Breakdown the case where the "EDS" tab is selected
                if (EdsTabItem.IsSelected)
                {
                    Send(MessagingType.MapGUI, null);
                    return;
                }
            }
        }

        /// <summary>
        /// The flag is true only from AfaTechnique, which sets the matching Is property; that
        /// setter calls back with false, so the property is not set again.
        /// </summary>
        private void TogglTechniqueMode(uint pTechniqueValue,bool pSetCorrespondingProperty )
        {
            List<string> techniqueRasterModes = new List<string>();
            if (pTechniqueValue == 1) // RCA mode
            {
                if (pSetCorrespondingProperty)
                    TechniqueIsRca = true;
                // Enum names are shown with underscores turned into spaces, so a name such as X_Y
                // is listed as X Y.
                techniqueRasterModes.AddRange(_rcaRasterModes.Select(e => e.ToString().Replace("_", " ")));
            }
            else // CFA mode
            {
                if (pSetCorrespondingProperty)
                    TechniqueIsCfa = true;
                techniqueRasterModes.AddRange(_cfaRasterModes.Select(e => e.ToString().Replace("_", " ")));
            }
            
            // A fresh collection is built on every call; the earlier list is discarded, not
            // updated.
            ObsEdsRaster = new ObservableCollection<string>(techniqueRasterModes);
        }

        /// <summary>
        /// Also runs when the Loaded handler sets IsChecked, writing back the style already on the
        /// task.
        /// </summary>
        private void DPerpClassicRadioBtn_Checked(object sender, RoutedEventArgs e)
        {
            _task.DPerpStyle = (uint)DPerpStyle.Classic;
        }

        private void DPerpMICRadioBtn_Checked(object sender, RoutedEventArgs e)
        {
            _task.DPerpStyle = (uint)DPerpStyle.Mic;
        }

        /// <summary>
        /// Current display width from the local devices, in micrometres; AFAFieldSizeWrapper calls
        /// it through the delegate passed in the constructor.
        /// </summary>
        private double HorizFieldSize() => _parent.VDTree.LocalDevices.DisplayWidth.EngineValue.QtyAsUnit(ValueUnit.MICROMETERS);
    }
}
