namespace RAFA.Tasks
{
    using System;
    using ThermoScientific.Utils;

    /// <summary>
    /// Shows a task's stage field two ways, as magnification and as field width, and keeps the two in step
    /// through the display width: field width = display width / magnification.
    /// </summary>
    public class AFAFieldSizeWrapper : Notifies
    {
        private readonly AnalyzeStagePointTaskBase _task;
        private readonly Func<double> _displayWidth;

        public AFAFieldSizeWrapper(AnalyzeStagePointTaskBase task, Func<double> displayWidth)
        {
            _task = task;
            _displayWidth = displayWidth;
        }

        public int Magnification
        {
            get => _task.Magnification;
            set
            {
                _task.Magnification = value;
                _task.AfaFieldSize = _displayWidth() / value;
                OnPropertyChanged(nameof(FieldSize));
            }
        }

        public double FieldSize
        {
            get => _task.AfaFieldSize;
            set
            {
                _task.AfaFieldSize = value;
                _task.Magnification = (int)(_displayWidth() / value);
                OnPropertyChanged(nameof(Magnification));
            }
        }
    }
}
