/*
 * Backs a WPF editor for an automated feature analysis task, pushing most edits straight into the
 * task object and raising PropertyChanged so bindings refresh. Search and measure thresholds go
 * through wrappers that copy values into the virtual device tree and hook its handlers on Loaded,
 * then unhook them on Unloaded. The selected analysis group's rule collection and the rule list
 * view's selected items mirror each other; each direction detaches the other's handler while it
 * writes, so they never loop. A static event shares the chosen tab index across every open
 * instance. UnregisterEvents must be called to detach all subscriptions, including that static
 * event.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Aspex.Internal.SDK;
using Aspex.Internal.SDK.VirtualDevices;
using Aspex.RuleEngine;
using Telerik.Windows.Controls;
using ThermoScientific.EDS;
using ThermoScientific.KnowledgeBase;
using ThermoScientific.RAFA;
using UserControlMessaging;
using ThermoScientific.AFA;
using ThermoScientific.AFA.Enums;
using RAFA.Properties;
using RAFA.Tasks;
using ThermoScientific.Utils.Option;

namespace RAFA.Tasks
{
	/// <summary>
	/// Interaction logic for PhenomAfaTaskGUI.xaml
	/// </summary>
	public partial class PhenomAfaTaskGUI : IMessagingSubscriber, INotifyPropertyChanged, IUnregisterEvents
	{
		private readonly ITaskGUIParent _parent;

		private int _selectedTabIndex;
		/// <summary>
		/// Last index set by any instance; read on Loaded so a newly shown editor opens on the same
		/// tab.
		/// </summary>
		private static int _selectedTabIndexShared;

		public event PropertyChangedEventHandler PropertyChanged;
		protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		private readonly CfaRasterMode[] _cfaRasterModes;
		private readonly RcaRasterMode[] _rcaRasterModes;
		private ObservableCollection<string> _obsEdsRaster;

		/// <summary>
		/// Static, so every constructed instance stays subscribed, and so stays reachable, until
		/// UnregisterEvents removes its handler.
		/// </summary>
		private static event TabSelected _onTabSelected;

		private delegate void TabSelected(int index);

		public int SelectedTabIndex
		{
			get => _selectedTabIndex;
			// Stores the index locally and in the shared field, then broadcasts it to all
			// instances, this one included.
			set
			{
				_selectedTabIndex = value;
				_selectedTabIndexShared = value;
				_onTabSelected?.Invoke(value);
				OnPropertyChanged();
			}
		}

		public PhenomAfaTask Task { get; }

		public PhenomAfaTaskGUI(PhenomAfaTask task, ITaskGUIParent parent)
		{
			Task = task;
			_parent = parent;
			VdTree = parent.VDTree;
			AllRules = new ObservableCollection<ZrrRule>();
			_cfaRasterModes = (CfaRasterMode[])Enum.GetValues(typeof(CfaRasterMode));
			// Enum names in value order, with underscores turned into spaces for display.
			ObsEdsRaster = new ObservableCollection<string>(_cfaRasterModes.Select(e => e.ToString().Replace("_", " ")));
			var afa = VdTree.VirtualOperator.AutomatedFeatureAnalysis;
			SearchWrapper = new ThresholdVDTreeWrapper(task.SearchThreshold, afa.ParticleSearch.LowerThreshold, afa.ParticleSearch.UpperThreshold);
			MeasureWrapper = new ThresholdVDTreeWrapper(task.MeasureThreshold, afa.RotatingChords.LowerThreshold, afa.RotatingChords.UpperThreshold);
			// Passes a method rather than a value, so the wrapper reads the current display width
			// each time it asks.
			FieldSizeWrapper = new AFAFieldSizeWrapper(task, GetDisplayWidthInPixels);
			InitializeComponent();
			// These calls need listViewZrrRules from InitializeComponent. Groups are set up before
			// rules load so the group selection can then be applied to the loaded rules.
			SetupAnalysisGroups();
			LoadAllRulesFromRuleFile();
			RetrieveSelectedRulesFromAnalysisGroup();
			_onTabSelected += PhenomAfaTaskGUI__onTabSelected;
			Loaded += PhenomAfaTaskGUI_Loaded;
			Unloaded += OnUnloaded;
			MessagingManager.Instance.Subscribe(this);
		}

		public ObservableCollection<string> ObsEdsRaster
		{
			get => _obsEdsRaster;
			set
			{
				_obsEdsRaster = value;
				OnPropertyChanged();
			}
		}

		public ThresholdVDTreeWrapper SearchWrapper { get; }
		public ThresholdVDTreeWrapper MeasureWrapper { get; }
		public AFAFieldSizeWrapper FieldSizeWrapper { get; private set; }

		/// <summary>
		/// Frame averages used during particle search.
		/// </summary>
		public int SearchFrameAverages
		{
			get => Task.SearchQuality;
			set
			{
				Task.SearchQuality = value;
				OnPropertyChanged();
			}
		}

		/// <summary>
		/// Frame averages used during particle measure.
		/// </summary>
		public int MeasureFrameAverages
		{
			get => Task.MeasureQuality;
			set
			{
				Task.MeasureQuality = value;
				OnPropertyChanged();
			}
		}

		[PropertyData]
		public bool EnableAnalysisGroup
		{
			get => _enableAnalysisGroup;
			// Turning this off also clears the selected group, which writes -1 to
			// Task.AnalysisGroupId. Turning it on selects nothing.
			set
			{
				_enableAnalysisGroup = value;
				if (!value)
				{
					SelectedAnalysisGroup = null;
				}
				OnPropertyChanged();
			}
		}

		[PropertyData]
		public bool EnableFeretMax
		{
			get => Task.EnableFeretMax;
			set
			{
				Task.EnableFeretMax = value;
				OnPropertyChanged();
			}
		}

		public RafaAnalysesGroupRule SelectedAnalysisGroup
		{
			get => _selectedAnalysisGroup;
			// Moves the CollectionChanged handler from the old group's rules to the new ones,
			// stores the group's Id (or -1 for none) in the task, and reselects the matching rules
			// in the list.
			set
			{
				if (value == _selectedAnalysisGroup) return;

				if (_selectedAnalysisGroup?.Rules != null)
				{
					_selectedAnalysisGroup.Rules.CollectionChanged -= RulesOnCollectionChanged;
				}

				_selectedAnalysisGroup = value;

				if (value?.Rules != null)
				{
					_selectedAnalysisGroup.Rules.CollectionChanged += RulesOnCollectionChanged;
				}

				Task.AnalysisGroupId = value?.Id ?? -1;
				RetrieveSelectedRulesFromAnalysisGroup();

				OnPropertyChanged();
			}
		}

		public ObservableCollection<RafaAnalysesGroupRule> AnalysisGroupRules { get; set; }
		public ObservableCollection<ZrrRule> AllRules { get; }
		public VirtualDeviceTree VdTree { get; }

		private bool _enableAnalysisGroup;
		private RafaAnalysesGroupRule _selectedAnalysisGroup;

		/// <summary>
		/// Writes the backing field, not SelectedTabIndex, because the property setter would fire
		/// the static event again and bounce the index between instances without end. An index
		/// whose tab is missing or disabled is ignored.
		/// </summary>
		private void PhenomAfaTaskGUI__onTabSelected(int index)
		{
			if (afaTabControl.SelectedIndex != index)
			{
				RadTabItem tabItem = afaTabControl.ChildrenOfType<RadTabItem>().ElementAtOrDefault(index);
				if (tabItem != null && tabItem.IsEnabled) 
				{
					_selectedTabIndex = index;
					OnPropertyChanged(nameof(SelectedTabIndex));
				}
			}
		}

		public void UnregisterEvents()
		{
			if (_selectedAnalysisGroup?.Rules != null)
			{
				_selectedAnalysisGroup.Rules.CollectionChanged -= RulesOnCollectionChanged;
			}

			listViewZrrRules.SelectionChanged -= ListViewZrrRules_OnSelectionChanged;

			SearchWrapper.UnregisterVDTreeHandlers();
			MeasureWrapper.UnregisterVDTreeHandlers();

			_onTabSelected -= PhenomAfaTaskGUI__onTabSelected;
			Loaded -= PhenomAfaTaskGUI_Loaded;

			Task.PropertyChanged -= TaskOnPropertyChanged;
			MessagingManager.Instance.UnSubscribe(this);
			Unloaded -= OnUnloaded;
		}

		/// <summary>
		/// Reuses the first group fact on the blackboard, or adds a new one, so new groups go into
		/// a collection held by the blackboard. Backing fields are set directly so the task's
		/// stored group Id is not rewritten here. An Id that matches no group just leaves groups
		/// disabled.
		/// </summary>
		private void SetupAnalysisGroups()
		{
			RAFAAnalysesGroupFact analysesGroupFact = _parent.AdminFile.MyBlackboard.Facts.OfType<RAFAAnalysesGroupFact>().FirstOrDefault();
			if (analysesGroupFact == null)
			{
				analysesGroupFact = new RAFAAnalysesGroupFact();
				_parent.AdminFile.MyBlackboard.Add(analysesGroupFact);
			}

			AnalysisGroupRules = analysesGroupFact.AnalysesRuleList;
			_selectedAnalysisGroup = AnalysisGroupRules.FirstOrDefault(ag => ag.Id == Task.AnalysisGroupId);
			_enableAnalysisGroup = _selectedAnalysisGroup != null;

			if (_selectedAnalysisGroup?.Rules != null)
			{
				_selectedAnalysisGroup.Rules.CollectionChanged += RulesOnCollectionChanged;
			}

			Task.PropertyChanged += TaskOnPropertyChanged;
		}

		private void LoadAllRulesFromRuleFile()
		{
			AllRules.Clear();
			// Empty, "null" or a missing file leaves AllRules empty without any message.
			if (!Task.ClassRuleFileName.Equals(string.Empty) && !Task.ClassRuleFileName.Equals("null") && File.Exists(Task.ClassRuleFileName))
			{
				try
				{
					AllRules.AddItems(new ZrrRuleEngine(Task.ClassRuleFileName, false).Rules);
				}
				catch (Exception)
				{
					// On a load failure the rule list is emptied and the file name dropped ("null"
					// means no file), so no rules from a bad file are left selectable.
					MessageBox.Show(Properties.Resources.PhenomAfaTaskGui_UnableToLoadRuleFile);
					AllRules.Clear();
					// If the task raises PropertyChanged for this, TaskOnPropertyChanged calls
					// back in here. The "null" guard then skips loading, so there is no second
					// attempt.
					Task.ClassRuleFileName = "null";
				}
			}
		}

		/// <summary>
		/// Replaces the group's rules with the list's current selection, in SelectedItems order.
		/// </summary>
		private void UpdateSelectedRulesInAnalysisGroup()
		{
			// Disable Rule collection change event listener while updating rules collection for group
			SelectedAnalysisGroup.Rules.CollectionChanged -= RulesOnCollectionChanged;

			// Lazy query over the list's own collection, so clearing the group's rules next does
			// not empty it before AddItems reads it.
			IEnumerable<ZrrRule> selectedRules = listViewZrrRules.SelectedItems.OfType<ZrrRule>();
			SelectedAnalysisGroup.Rules.Clear();
			SelectedAnalysisGroup.Rules.AddItems(selectedRules);
			SelectedAnalysisGroup.Rules.CollectionChanged += RulesOnCollectionChanged;
		}

		private void RetrieveSelectedRulesFromAnalysisGroup()
		{
			// Detached so that filling SelectedItems does not write back to the group. A
			// write-back would drop any group rule that the current rule file lacks.
			listViewZrrRules.SelectionChanged -= ListViewZrrRules_OnSelectionChanged;

			// Only show rules that have reference in all rules list
			IEnumerable<ZrrRule> selectedRules = SelectedAnalysisGroup != null
				? AllRules.Where(taskRule => SelectedAnalysisGroup.Rules.Any(groupRule => groupRule.RuleName == taskRule.RuleName))
				: Enumerable.Empty<ZrrRule>();
			listViewZrrRules.SelectedItems.Clear();
			listViewZrrRules.SelectedItems.AddItems(selectedRules);

			listViewZrrRules.SelectionChanged += ListViewZrrRules_OnSelectionChanged;
		}

		private void TaskOnPropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
		{
			// Turning CollectEDS off clears the analysis group. A new class rule file reloads the
			// rules and reapplies the group's selection to them.
			switch (propertyChangedEventArgs.PropertyName)
			{
				case nameof(PhenomAfaTask.CollectEDS):
					DisableAnalysisGroupOnCollectEDSUncheck();
					break;
				case nameof(PhenomAfaTask.ClassRuleFileName):
					LoadAllRulesFromRuleFile();
					RetrieveSelectedRulesFromAnalysisGroup();
					break;
			}
		}

		private void DisableAnalysisGroupOnCollectEDSUncheck()
		{
			if (!Task.CollectEDS)
			{
				EnableAnalysisGroup = false;
			}
		}

		private void OnUnloaded(object sender, RoutedEventArgs routedEventArgs)
		{
			// Only the threshold handlers are dropped here; Loaded registers them again, and all
			// other subscriptions last until UnregisterEvents.
			SearchWrapper.UnregisterVDTreeHandlers();
			MeasureWrapper.UnregisterVDTreeHandlers();
		}

		private void PhenomAfaTaskGUI_Loaded(object sender, RoutedEventArgs e)
		{
			UpdateBrightnessAndContrastGUI();
			// 0 when the search wrapper's Y is at or below the measure wrapper's Y, else 1. For
			// example, search 120 and measure 80 give 1.
			_parent.VDTree.VirtualOperator.AutomatedFeatureAnalysis.ParticleSearch.SplitThresholds.RequestedPos = (uint)(SearchWrapper.Y <= MeasureWrapper.Y ? 0 : 1);
			// Copy over initial threshold values to the virtualdevice tree.
			SearchWrapper.CopyThresholdsToVDTree();
			MeasureWrapper.CopyThresholdsToVDTree();

			SearchWrapper.RegisterVDTreeHandlers();
			MeasureWrapper.RegisterVDTreeHandlers();

			// Checking a radio button fires its Checked handler, which writes the same style back
			// to the task.
			if (Task.DPerpStyle == (uint)DPerpStyle.Classic)
			{
				DPerpClassicRadioBtn.IsChecked = true;
				DPerpMICRadioBtn.IsChecked = false;
			}
			else
			{
				DPerpClassicRadioBtn.IsChecked = false;
				DPerpMICRadioBtn.IsChecked = true;
			}

			// Refreshes every binding that goes through Task, since its values may have changed
			// before the view loaded.
			OnPropertyChanged(nameof(Task));

			// Adopts the tab another instance last selected, if that tab exists here and is
			// enabled.
			PhenomAfaTaskGUI__onTabSelected(_selectedTabIndexShared);
		}

		private void btnMorphologyLoadRuleFile_Click(object sender, RoutedEventArgs e)
		{
			Option<string> filePath = AfaTaskHelpers.OpenRuleFile();
			if (filePath.HasValue)
			{
				Task.SetMorphologyFileName(filePath.Value);
			}
		}

		private void btnMorphologyEditRuleFile_Click(object sender, RoutedEventArgs e)
		{
			AfaTaskHelpers.OpenRuleEditor(Task.MorphologyFileName);
		}

		private void btnMorphologyClearRuleFile_Click(object sender, RoutedEventArgs e)
		{
			// The morphology file is cleared to an empty string, while the vector and class rule
			// files use the "null" marker.
			if (Task.MorphologyFileName != string.Empty)
			{
				txbMorphologyFile.Text = "";
				Task.MorphologyFileName = string.Empty;
			}
		}

		private void btnEDSLoadVectorFile_Click(object sender, RoutedEventArgs e)
		{
			Option<string> filePath = AfaTaskHelpers.OpenVectorFile();
			if (filePath.HasValue)
			{
				Task.SetEDSVectorFileName(filePath.Value);
			}
		}

		private void btnEDSRemoveVectorFile_Click(object sender, RoutedEventArgs e)
		{
			if (Task.VectorFileName != string.Empty)
			{
				// Becomes "null" rather than empty, matching the marker LoadAllRulesFromRuleFile
				// treats as no file.
				Task.VectorFileName = "null";
			}
		}

		private void btnEDSLoadClassificationFile_Click(object sender, RoutedEventArgs e)
		{
			Option<string> filePath = AfaTaskHelpers.OpenRuleFile();
			if (filePath.HasValue)
			{
				Task.SetClassRuleFileName(filePath.Value);
			}
		}

		private void btnEDSEditClassificationFile_Click(object sender, RoutedEventArgs e)
		{
			AfaTaskHelpers.OpenRuleEditor(Task.ClassRuleFileName);
		}

		private void btnEDSRemoveClassificationFile_Click(object sender, RoutedEventArgs e)
		{
			if (Task.ClassRuleFileName != string.Empty)
			{
				Task.ClassRuleFileName = "null";
			}
		}

		private void btnDefault_Click(object sender, RoutedEventArgs e)
		{
			// -1 marks default settings; UpdateBrightnessAndContrastGUI checks only Contrast for
			// it.
			Task.Contrast = -1;
			Task.Brightness = -1;
			txtContrast.Text = Properties.Resources.BtnDefault_Content;
			txtBrightness.Text = Properties.Resources.BtnDefault_Content;
		}

		private void btnCurrent_Click(object sender, RoutedEventArgs e)
		{
			// Integer engine positions and engine quantities are both stored. The quantities are
			// shown with two decimals, e.g. 45.678 becomes "45.68%".
			Task.Contrast = (int)_parent.VDTree.VirtualSEM.Imaging.Mixer.QuadBackscatter.BSContrast.EnginePos;
			Task.Brightness = (int)_parent.VDTree.VirtualSEM.Imaging.Mixer.QuadBackscatter.BSBrightness.EnginePos;

			Task.FBrightness = _parent.VDTree.VirtualSEM.Imaging.Mixer.QuadBackscatter.BSBrightness.EngineValue.Quantity;
			Task.FContrast = _parent.VDTree.VirtualSEM.Imaging.Mixer.QuadBackscatter.BSContrast.EngineValue.Quantity;

			txtContrast.Text = $"{_parent.VDTree.VirtualSEM.Imaging.Mixer.QuadBackscatter.BSContrast.EngineValue.Quantity:0.00}%";
			txtBrightness.Text = $"{_parent.VDTree.VirtualSEM.Imaging.Mixer.QuadBackscatter.BSBrightness.EngineValue.Quantity:0.00}%";
		}

		private void UpdateBrightnessAndContrastGUI()
		{
			if (Task.Contrast == -1)
			{
				txtContrast.Text = Properties.Resources.BtnDefault_Content;
				txtBrightness.Text = Properties.Resources.BtnDefault_Content;

				return;
			}

			txtContrast.Text = $"{Task.FContrast:0.00}%";
			txtBrightness.Text = $"{Task.FBrightness:0.00}%";

		}

		public event MessageSentEventHandler SendMessage;
		/// <summary>
		/// Incoming messages are ignored; this class only sends.
		/// </summary>
		public void ReceiveMessage(object sender, MessagingEventArgs args)
		{
			
		}

		protected void Send(MessagingType messageType, object data)
		{
			var args = new MessagingEventArgs(messageType, data);
			SendMessage?.Invoke(this, args);
		}

		private void Selector_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Both named tab items must be set before use. Any tab other than these two sends no
			// message.
			if (DetectionTabItem != null && EdsTabItem != null)
			{
				if (DetectionTabItem.IsSelected)
				{
					Send(MessagingType.ShowTabContextMenu, null);
				}
				else if (EdsTabItem.IsSelected)
				{
					Send(MessagingType.HideTabContextMenu, null);
				}
			}
		}

		private void DPerpClassicRadioBtn_Checked(object sender, RoutedEventArgs e)
		{
			Task.DPerpStyle = (uint)DPerpStyle.Classic;
		}

		private void DPerpMICRadioBtn_Checked(object sender, RoutedEventArgs e)
		{
			Task.DPerpStyle = (uint)DPerpStyle.Mic;
		}

		private void btnCreateAnalysisGroup_Click(object sender, RoutedEventArgs e)
		{
			// Id is the highest existing Id plus one, or 1 when empty. Ids 1 and 3 give 4.
			int groupId = GetNewAnalysisGroupId();
			string groupName = GetNewAnalysisGroupName(groupId);
			var newAnalysisGroup = new RafaAnalysesGroupRule(groupId, groupName, new ObservableCollection<ZrrRule>(), 0, new List<Task>());
			AnalysisGroupRules.Add(newAnalysisGroup);
			// Going through the property hooks the new rules collection and writes its Id into the
			// task.
			SelectedAnalysisGroup = newAnalysisGroup;
		}

		private void btnRemoveAnalysisGroup_Click(object sender, RoutedEventArgs e)
		{
			// Remove does nothing when no group is selected; clearing the selection then sets the
			// task's group Id to -1.
			AnalysisGroupRules.Remove(SelectedAnalysisGroup);
			SelectedAnalysisGroup = null;
		}

		private int GetNewAnalysisGroupId()
		{
			return (AnalysisGroupRules.Any() ? AnalysisGroupRules.Max(ag => ag.Id) : 0) + 1;
		}

		private string GetNewAnalysisGroupName(int id)
		{
			int currentGroupNameCount = id;
			// Starts from the Id and counts up past taken names. With Id 4 and "Group 4" already
			// present, the result is "Group 5".
			while (AnalysisGroupRules.Any(ag => ag.Name == $"Group {currentGroupNameCount}"))
			{
				currentGroupNameCount++;
			}

			return $"Group {currentGroupNameCount}";
		}

		private void ListViewZrrRules_OnSelectionChanged(object sender, SelectionChangedEventArgs selectionChangedEventArgs)
		{
			// The list selection changed, so it is copied into the group. Retrieve detaches this
			// handler while it sets the selection itself.
			UpdateSelectedRulesInAnalysisGroup();
		}

		private void RulesOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs notifyCollectionChangedEventArgs)
		{
			// The group's rules changed, so the list selection is rebuilt. Update detaches this
			// handler while it writes the rules.
			RetrieveSelectedRulesFromAnalysisGroup();
		}


        private double GetDisplayWidthInPixels()
        {
            // The display width converted to pixels; the field size wrapper reads it through the
            // delegate passed in the constructor.
            return _parent.VDTree.LocalDevices.DisplayWidth.EngineValue.QtyAsUnit(ValueUnit.PIXEL);
        }
    }
}
