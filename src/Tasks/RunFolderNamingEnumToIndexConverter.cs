/*
 * Maps RunFolderNaming values to indices: BySampleNumber to 1, ByDescription to 2, and null or any
 * other value to 0. ConvertBack maps 1 and 2 back, and every other number to Default.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace RAFA.Tasks
{
	public class RunFolderNamingEnumToIndexConverter : IValueConverter
	{
		#region IValueConverter Members
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Null is checked first because unboxing null to the enum would throw.
			if (value is null)
				return 0;

			switch ((RunFolderNaming)value)
			{
				case RunFolderNaming.BySampleNumber:
					return 1;
				case RunFolderNaming.ByDescription:
					return 2;
				default: 
					return 0;
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			switch (System.Convert.ToInt32(value))
			{
				case 1:
					return RunFolderNaming.BySampleNumber;
				case 2:
					return RunFolderNaming.ByDescription;
				default:
					return RunFolderNaming.Default;

			}
		}
		#endregion
	}
}
