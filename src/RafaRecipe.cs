using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Linq;
using RAFA.Tasks;
using ThermoScientific.RAFA;
using ThermoScientific.RAFA.Enums;
using ThermoScientific.Utils;
using TaskStatus = ThermoScientific.RAFA.Enums.TaskStatus;

namespace RAFA
{
	/// <summary>
	/// This class holds all information related to the recipe.
	/// </summary>
	/// <remarks>Properties names must match the ones from the XML file</remarks>
	public class RafaRecipe : Notifies
	{
		/// <summary>
		/// Holds if there has been changes to the recipe
		/// </summary>
		private bool hasChanged;

		/// <summary>
		/// The name of the stage file
		/// </summary>
		private string? stageFileName;

		/// <summary>
		/// the name of the analysis to use
		/// </summary>
		private string? analysisName;

		/// <summary>
		/// Union drops a task that sits in more than one group, so each task instance appears once
		/// here.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public IEnumerable<Task> AllTasks =>
			StartupTasks.Union(EveryTimeTasks).Union(RunTasks).Union(ShutdownTasks).ToArray();

		public ObservableCollection<Task> StartupTasks { get; }

		public ObservableCollection<Task> EveryTimeTasks { get; }

		public ObservableCollection<Task> RunTasks { get; }

		public ObservableCollection<Task> ShutdownTasks { get; }

		public ObservableCollection<ReportDescription> ReportsToCreate { get; set; }

		/// <summary>
		/// A recipe can run only when no task reports an Error issue and the stage file is valid;
		/// warnings do not block it.
		/// </summary>
		public bool CanBeRun => AllTasks.SelectMany(x => x.Issues).All(x => x.Kind != RecipeIssue.IssueKind.Error) &&
		                        this.StageFileIsValid;

		public ThermoScientific.KnowledgeBase.Blackboard MyBlackboard { get; } = new();

		public bool HasWarnings => AllTasks.SelectMany(x => x.Issues).Any(x => x.Kind == RecipeIssue.IssueKind.Warning);

		/// <summary>
		/// Property used to lazy-validate the stage file
		/// If true, checks if the file exists. If false, the stage file is treated as invalid.
		/// </summary>
		private bool StageLazyValidation { get; set; } = true;
		
		/// <summary>
		/// The file check runs on every read; after InvalidateStageFeatures this stays false until
		/// GetIssues resets the flag.
		/// </summary>
		private bool StageFileIsValid => File.Exists(stageFileName) && this.StageLazyValidation;

		public bool HasChanged
		{
			get { return hasChanged; }
			set
			{
				hasChanged = value;
				this.OnPropertyChanged("HasChanged");
			}
		}

		public string? StageFileName
		{
			get { return stageFileName; }
			set
			{
				stageFileName = value;
				this.OnPropertyChanged("StageFileName");
				// Setting the stage file clears HasChanged through TaskInitializePropagation, so
				// assigning it does not mark the recipe as edited.
				this.TaskInitializePropagation();
				this.OnPropertyChanged("IsValid");
			}
		}

		public string? AnalysisName
		{
			get { return analysisName; }
			set
			{
				analysisName = value;
				this.OnPropertyChanged("AnalysisName");
			}
		}

		private void TaskInitializePropagation()
		{
			if (StartupTasks != null)
				foreach (var task in StartupTasks)
					task.Announce("StubName");
			if (EveryTimeTasks != null)
				foreach (var task in this.EveryTimeTasks)
					task.Announce("StubName");

			if (this.RunTasks != null)
				foreach (var task in this.RunTasks)
					task.Announce("StubName");

			if (this.ShutdownTasks != null)
				foreach (var task in this.ShutdownTasks)
					task.Announce("StubName");

			this.HasChanged = false;
		}

		private string? fullFileName;

		public string? FullFileName
		{
			get { return fullFileName; }
			set
			{
				fullFileName = value;
				this.OnPropertyChanged("FullFileName");
			}
		}

		private bool pausedTaskChanged = true;

		public bool PausedTaskChanged
		{
            get => pausedTaskChanged;
            set
			{
				pausedTaskChanged = value;
				this.OnPropertyChanged("PausedTaskChanged");
			}
		}
		
		public RafaRecipe()
		{
			//initialize properties in order to avoid null references
			this.StartupTasks = new ObservableCollection<Task>();
			this.EveryTimeTasks = new ObservableCollection<Task>();
			this.RunTasks = new ObservableCollection<Task>();
			this.ShutdownTasks = new ObservableCollection<Task>();
			this.ReportsToCreate = new ObservableCollection<ReportDescription>();
			
			StartupTasks.CollectionChanged += this.collectionHandler;
			EveryTimeTasks.CollectionChanged += this.everyTimeCollectionHandler;
			RunTasks.CollectionChanged += this.collectionHandler;
			ShutdownTasks.CollectionChanged += this.collectionHandler;
			ReportsToCreate.CollectionChanged += this.reportsChanged;
		}

		public RafaRecipe(string fileName, string stageFileName, string analysisName, IEnumerable<Task> tStartup, IEnumerable<Task> tEverytime, IEnumerable<Task> tRuns,
			IEnumerable<Task> tShutdown, IEnumerable<ReportDescription> tReports)
		{
			FullFileName = fileName;
			// The field is set directly so that loading does not announce every task or raise
			// change events.
			this.stageFileName = stageFileName;
			this.AnalysisName = analysisName;
			this.StartupTasks = new ObservableCollection<Task>(tStartup);
			this.EveryTimeTasks = new ObservableCollection<Task>(tEverytime);
			this.RunTasks = new ObservableCollection<Task>(tRuns);
			this.ShutdownTasks = new ObservableCollection<Task>(tShutdown);
			this.ReportsToCreate = new ObservableCollection<ReportDescription>(tReports);
			
			
			StartupTasks.CollectionChanged += this.collectionHandler;
			EveryTimeTasks.CollectionChanged += this.everyTimeCollectionHandler;
			RunTasks.CollectionChanged += this.collectionHandler;
			ShutdownTasks.CollectionChanged += this.collectionHandler;
			ReportsToCreate.CollectionChanged += this.reportsChanged;

			// Tasks passed in here were never added through the collections, so the collection
			// handlers did not subscribe them or set their style, and it is done here.
			foreach (var task in tStartup)
				task.PropertyChanged += this.taskIssuesChanged;
			foreach (var task in tEverytime)
				task.PropertyChanged += this.taskIssuesChanged;
			foreach (var task in tRuns)
				task.PropertyChanged += this.taskIssuesChanged;
			foreach (var task in tShutdown)
				task.PropertyChanged += this.taskIssuesChanged;
			foreach (ITask task in this.StartupTasks) task.Style = TaskStyle.Startup;
			foreach (ITask task in this.EveryTimeTasks) task.Style = TaskStyle.EveryTime;
			foreach (ITask task in this.RunTasks) task.Style = TaskStyle.Run;
			foreach (ITask task in this.ShutdownTasks) task.Style = TaskStyle.Shutdown;

			// Loading must leave the recipe unchanged even if the steps above raised change
			// events.
			this.HasChanged = false;
		}

		private void reportsChanged(object sender, NotifyCollectionChangedEventArgs? e)
		{
			if (e is not null)
			{
				switch (e.Action)
				{
					case NotifyCollectionChangedAction.Add:
						foreach (var iT in e.NewItems!)
							((ReportDescription)iT).PropertyChanged += this.reportDescriptionChanged;
						break;
					case NotifyCollectionChangedAction.Remove:
						foreach (var iT in e.OldItems!)
							((ReportDescription)iT).PropertyChanged -= this.reportDescriptionChanged;
						break;
					// On Reset the collection is already empty, so this loop has no items to
					// unsubscribe.
					case NotifyCollectionChangedAction.Reset:
						foreach (var reportToCreate in this.ReportsToCreate)
							(reportToCreate).PropertyChanged -= this.reportDescriptionChanged;
						break;
				}
			}

			this.OnPropertyChanged("ReportsToCreate");
		}

		private void reportDescriptionChanged(object sender, PropertyChangedEventArgs e)
		{
			// Passing null skips the subscription switch and only raises ReportsToCreate.
			this.reportsChanged(null, null);
			this.OnPropertyChanged("ReportsToCreate");
		}

		private void everyTimeCollectionHandler(object sender, NotifyCollectionChangedEventArgs e)
		{
			switch (e.Action)
			{
				// Only the first new or old item is handled, so changes that add or remove several
				// items at once update only one of them.
				case NotifyCollectionChangedAction.Add:
					((Task)e.NewItems![0]!).PropertyChanged += this.taskIssuesChanged;
					((ITask)e.NewItems[0]!).Style = TaskStyle.EveryTime;
					((Task)e.NewItems[0]!).InvalidateIssues();
					this.OnPropertyChanged("IsValid");
					break;
				case NotifyCollectionChangedAction.Remove:
					((Task)e.OldItems![0]!).PropertyChanged -= this.taskIssuesChanged;
					((ITask)e.OldItems[0]!).Style = TaskStyle.Undefined;
					this.OnPropertyChanged("IsValid");
					break;
				// A task replaced by index is released as on Remove and the new one taken as on Add.
				case NotifyCollectionChangedAction.Replace:
					((Task)e.OldItems![0]!).PropertyChanged -= this.taskIssuesChanged;
					((ITask)e.OldItems[0]!).Style = TaskStyle.Undefined;
					goto case NotifyCollectionChangedAction.Add;
			}

			this.OnPropertyChanged("RunTasks");
		}

		private void collectionHandler(object sender, NotifyCollectionChangedEventArgs e)
		{
			TaskStyle style;
			// The group is found by comparing references, so this handler must be attached only to
			// the four task collections.
			if (sender == this.StartupTasks)
				style = TaskStyle.Startup;
			else if (sender == this.EveryTimeTasks)
				style = TaskStyle.EveryTime;
			else if (sender == this.RunTasks)
				style = TaskStyle.Run;
			else if (sender == this.ShutdownTasks)
				style = TaskStyle.Shutdown;
			else
			{
				throw new Exception("Unknown collection!");
			}

			switch (e.Action)
			{
				case NotifyCollectionChangedAction.Add:
					var newTask = (Task)e.NewItems![0]!;
					newTask.PropertyChanged += this.taskIssuesChanged;
					((ITask)e.NewItems[0]!).Style = style;
					// A task added straight into a group does not take the next stub; only
					// EveryTime tasks keep that flag for expansion.
					if (newTask is ICanUseAnalysisStub insert)
						insert.UseNextStub = false;
					newTask.InvalidateIssues();
					this.OnPropertyChanged("IsValid");
					break;
				case NotifyCollectionChangedAction.Remove:
					((Task)e.OldItems![0]!).PropertyChanged -= this.taskIssuesChanged;
					((ITask)e.OldItems[0]!).Style = TaskStyle.Undefined;
					this.OnPropertyChanged("IsValid");
					break;
				// A task replaced by index is released as on Remove and the new one taken as on Add.
				case NotifyCollectionChangedAction.Replace:
					((Task)e.OldItems![0]!).PropertyChanged -= this.taskIssuesChanged;
					((ITask)e.OldItems[0]!).Style = TaskStyle.Undefined;
					goto case NotifyCollectionChangedAction.Add;
			}

			this.OnPropertyChanged("RunTasks");
		}

		/// <summary>
		/// method that will raise all property signals
		/// </summary>
		public void AnnounceAll()
		{
			this.OnPropertyChanged("HasChanged");
			this.OnPropertyChanged("StageFileName");
			this.OnPropertyChanged("FullFileName");
			this.OnPropertyChanged("PausedTaskChanged");
			this.AnnounceRuns();
			this.OnPropertyChanged("AFADataFiles");
			this.OnPropertyChanged("LoadedShutdownNodes");
			this.OnPropertyChanged("LoadedRunNodes");
			this.OnPropertyChanged("LoadedEveryTimeNodes");
			this.OnPropertyChanged("LoadedStartupNodes");
		}

		public void AnnounceRuns()
		{
			this.OnPropertyChanged("StartupTasks");
			this.OnPropertyChanged("EveryTimeTasks");
			this.OnPropertyChanged("RunTasks");
			this.OnPropertyChanged("ShutdownTasks");
		}

		private void taskIssuesChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName!.Equals("Issues"))
				this.OnPropertyChanged("IsValid");
			this.OnPropertyChanged("StartupTasks");
			this.OnPropertyChanged("EveryTimeTasks");
			this.OnPropertyChanged("RunTasks");
			this.OnPropertyChanged("ShutdownTasks");
			this.OnPropertyChanged("ReportsToCreate");
			// Any property change on a task marks the recipe as edited, not only changes to its
			// issues.
			this.HasChanged = true;
		}

		/// <summary>
		/// Get a list of issues found in the current recipe
		/// </summary>
		/// <returns>the list of issues</returns>
		public IEnumerable<RecipeIssue> GetIssues()
		{
			// Asking for issues turns stage validation back on, so the real file check runs again.
			this.StageLazyValidation = true;

			List<RecipeIssue> issues = new List<RecipeIssue>();

			if (!this.StageFileIsValid)
				issues.Add(new RecipeIssue(Properties.Resources.InvalidStageFile, RecipeIssue.IssueKind.Error));

			issues.AddRange(AllTasks.SelectMany(x => x.Issues));

			return issues;
		}

		public void PrepareForSave()
		{
			foreach (var PersistAvare in this.AllTasks.OfType<IPersistenceAvare>())
				PersistAvare.Saving();
		}

		public void InvalidateStageFeatures()
		{
			foreach (var task in this.AllTasks)
			{
				task.InvalidateIssues();
				// Every task is marked Failed and has its issues recomputed, and stage validation
				// stays off until GetIssues is called, so CanBeRun is false meanwhile.
				task.CurrentStatus = TaskStatus.Failed;
				task.Announce("CurrentStatusFailed.");
			}

			this.AnnounceAll();
			this.StageLazyValidation = false;
		}

		/// <summary>
		/// Expand the aggregated tasks into the complete tasks to be executed (Same  anlysis stub as Startup and Shutdown.
		/// </summary>
		/// <returns>the list of expanded tasks</returns>
		public List<Task> ExpandToExecutionTasks()
		{
			var tL = new List<Task>();
			var tDictIds = new Dictionary<Type, int>();

			foreach (var task in this.CreateFullTaskList())
			{
				SetTaskId(task, tDictIds);
				tL.Add(task);
			}

			return tL;
		}

		/// <summary>
		/// method used to insert a new task and to avoid the logging during recipe loading
		/// </summary>
		/// <param name="stubName">the stub name for the task</param>
		public AnalyzeStagePointTask AddRunTask(string stubName)
		{
			// Adding to RunTasks fires collectionHandler, which subscribes the task, sets its
			// style to Run and recomputes its issues.
			var analysisTask = new AnalyzeStagePointTask {StubName = stubName};
			this.RunTasks.Add(analysisTask);
			return analysisTask;
		}

		private IEnumerable<Task> CreateFullTaskList()
		{
			var tL = new List<Task>();

			foreach (var task in StartupTasks)
			{
				var tTaskToAdd = TaskClonner.DeepCloneTask(task);
				((ITask)tTaskToAdd).Style = TaskStyle.Startup;

				tL.Add(tTaskToAdd);
			}
			

			foreach (var task in RunTasks)
			{
				var tRunTask = TaskClonner.DeepCloneTask(task);
				((ITask)tRunTask).Style = TaskStyle.Run;

				// Every-time tasks are cloned afresh for each run task and placed before it, so
				// with 2 run tasks and 3 every-time tasks the run part holds 8 entries in the
				// order E1 E2 E3 R1 E1 E2 E3 R2.
				foreach (var task2 in EveryTimeTasks)
				{
					var tTaskToAdd = TaskClonner.DeepCloneTask(task2);
					((ITask)tTaskToAdd).Style = TaskStyle.EveryTime;
					// A clone flagged to use the next stub takes the stub of the run task that
					// follows it, with index 0, so it works on the same analysis stub as that run.
					if (tTaskToAdd is ICanUseAnalysisStub tmpST)
						if (tmpST.UseNextStub)
						{
							tmpST.StubName = ((ITask)tRunTask).StubName;
							tmpST.StubIndex = 0;
						}

					tL.Add(tTaskToAdd);
				}

				tL.Add(tRunTask);
			}

			foreach (var task in ShutdownTasks)
			{
				var tTaskToAdd = TaskClonner.DeepCloneTask(task);
				((ITask)tTaskToAdd).Style = TaskStyle.Shutdown;

				tL.Add(tTaskToAdd);
			}

			return tL;
		}

		/// <summary>
		/// Method for setting task IDs
		/// </summary>
		/// <param name="task">the task to be set</param>
		/// <param name="pIDs">the dictonary witht he ids for the tasks</param>
		private static void SetTaskId(Task task, Dictionary<Type, int> pIDs)
		{
			// IDs count per concrete task type in execution order, starting at 1; with two
			// AnalyzeStagePointTask runs and one other type, the runs get 1 and 2 and the other
			// type gets 1.
			var tType = task.GetType();
			if (!pIDs.ContainsKey(tType))
				pIDs.Add(tType, 1);
			else
				pIDs[tType]++;

			((ITask)task).ID = pIDs[tType];
		}

		/// <summary>
		/// Create the list of all recipe files that will be used in the recipe.
		/// This list can be passed in the SemPanda message.
		/// </summary>
		/// <returns></returns>
		public List<DataFileFormat> GetRecipeFiles()
		{
			var tDataFiles = new List<DataFileFormat>
			{
				new()
				{
					FileName = this.FullFileName!,
					RunNumber = 0,
					Type = DataFileType.Recipe
				}
			};

			// The stage file is skipped when its name is the text "null", empty or missing.
			if (this.stageFileName != "null" && !string.IsNullOrEmpty(this.stageFileName))
				tDataFiles.Add(new DataFileFormat
				{
					FileName = this.StageFileName!,
					RunNumber = 0,
					Type = DataFileType.StageFile
				});

			// The run number of each data file is the per-type ID narrowed to short, so it follows
			// the order from ExpandToExecutionTasks rather than the position in the recipe.
			foreach (var task in this.ExpandToExecutionTasks().OfType<ITaskWithFiles>())
			{
				foreach (var file in task.Files)
					tDataFiles.Add(new DataFileFormat
					{
						FileName = file,
						RunNumber = (short)task.ID
					});
			}

			return tDataFiles;
		}

		/// <summary>
		/// Get a list of all recipe files to be used.
		/// </summary>
		/// <param name="recipe">The recipe</param>
		/// <returns>The list of recipe files</returns>
		public static List<DataFileFormat> GetRecipeFiles(RafaRecipe recipe)
		{
			// The recipe is written to the temp folder and read back, so the file list is built
			// from the recipe as saved rather than from the objects in memory.
			string? tempFileName = Path.Combine(Path.GetTempPath(), Path.GetFileName(recipe.FullFileName));

			RAFAFile.SaveToFile(recipe, tempFileName);

			var tTmpRecipe = RAFAFile.LoadFromFile(RafaXmlFile.Open(tempFileName));

			//creation of list to be sent to panda
			return tTmpRecipe.GetRecipeFiles();
		}
	}
}
