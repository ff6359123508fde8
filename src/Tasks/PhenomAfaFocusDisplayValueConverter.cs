/*
 * Shows a value doubled when the parameter is true and halved otherwise, and ConvertBack applies
 * the opposite factor, so 3.0 becomes 6.0 and converts back to 3.0.
 */
using System;
using System.Windows.Data;
using System.Globalization;

namespace RAFA.Tasks
{
	public class PhenomAfaFocusDisplayValueConverter : IValueConverter
	{
		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Convert.ToBoolean accepts text such as "True", and a null parameter reads as false.
			bool AFA = System.Convert.ToBoolean(parameter);

			double wd = System.Convert.ToDouble(value);

			return AFA ? wd * 2.0 : wd / 2.0;
			
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			
			bool AFA = System.Convert.ToBoolean(parameter);

			double wd = System.Convert.ToDouble(value);

			return AFA ? wd / 2.0 : wd * 2.0;
		}

		#endregion
	}
}
