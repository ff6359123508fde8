namespace RAFA.Tasks
{
    using System.Diagnostics;
    using System.IO;
    using Microsoft.Win32;
    using ThermoScientific.Utils.Option;
    using RAFA.Properties;

    /// <summary>
    /// The file choices the feature-analysis settings views share: rule and vector files, and the rule editor.
    /// </summary>
    public static class AfaTaskHelpers
    {
        public static Option<string> OpenRuleFile() => OpenFile(Resources.AfaTaskHelpers_OpenClassificationFileDialog_Filter);

        public static Option<string> OpenVectorFile() => OpenFile(Resources.AfaTaskHelpers_OpenVectorFileDialog_Filter);

        /// <summary>Opens the rule file in the program the system keeps for it; nothing happens for a missing file.</summary>
        public static void OpenRuleEditor(string fileName)
        {
            if (File.Exists(fileName))
                Process.Start(new ProcessStartInfo(fileName) { UseShellExecute = true });
        }

        private static Option<string> OpenFile(string description)
        {
            var dialog = new OpenFileDialog { Filter = description + " | *.*", CheckFileExists = true };
            return dialog.ShowDialog() == true ? dialog.FileName : Option<string>.None;
        }
    }
}
