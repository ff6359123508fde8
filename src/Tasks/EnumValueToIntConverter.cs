/*
 * Converts between stored setting values and display items for WPF bindings, with the converter
 * parameter choosing the lookup table. For EField, a 1-based index maps to "1x1".."5x5". For
 * SearchGridDimension, a dimension maps to an "NxN" string. For DwellTime, a 0-based index maps to
 * a dwell value. ConvertBack reverses each mapping, and any exception or unmatched value yields
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using System.Globalization;
using ThermoScientific.RAFA;

namespace RAFA.Tasks
{
    public class EnumValueToIntConverter:IValueConverter
    {
        private readonly List<string> eFieldEnums = (new List<string> { "1x1", "2x2", "3x3", "4x4", "5x5" });
		private readonly List<int> searchGridDimensionEnums = (new List<int> { 64, 128, 256, 512, 1024, 2048 });
		private readonly List<float> pixelDwellsEnums = (new List<float> { 1, 2, 4, 8, 16, 32, 64, 128, 256 });
		/// <summary>
		/// The parameter is read as an integer and cast to this enum. Only 3, 4 and 6 select a
		/// table, and any other number falls to default and returns null.
		/// </summary>
		private enum LookupTable
		{
			EField = 3,
			SearchGridDimension = 4,
			DwellTime = 6
		}

		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			try
			{
				LookupTable table = (LookupTable)System.Convert.ToInt32(parameter);
				switch (table)
				{
					case LookupTable.EField:
						// A value of 2 gives "2x2". A value of 0 gives index -1, which throws and
						// is caught, so the result is null.
						return eFieldEnums[System.Convert.ToInt32(value)-1];
					case LookupTable.SearchGridDimension:
						for (int i = 0; i < searchGridDimensionEnums.Count; i++)
						{
							// The unboxing cast needs a boxed int, and anything else throws and
							// yields null. For example, 256 gives "256x256".
							if (searchGridDimensionEnums[i] == (int)value)
								return string.Format("{0}x{1}", searchGridDimensionEnums[i], searchGridDimensionEnums[i]);
						}
						break;
					case LookupTable.DwellTime:
						return pixelDwellsEnums[System.Convert.ToInt32( value)];
					default:
						break;
				}
			}
			catch { }

			return null;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			try
			{
				LookupTable table = (LookupTable)System.Convert.ToInt32(parameter);
				switch (table)
				{
					case LookupTable.EField:
						for (int i = 0; i < eFieldEnums.Count; i++)
						{
							if (eFieldEnums[i] == System.Convert.ToString(value))
								return i+1;
						}
						break;
					case LookupTable.SearchGridDimension:
						for (int i = 0; i < searchGridDimensionEnums.Count; i++)
						{
							// The text is tested with Contains, and the first match in list order
							// wins. For example, "512x512" returns 512.
							if (System.Convert.ToString(value).Contains(searchGridDimensionEnums[i].ToString()))
								return searchGridDimensionEnums[i];
						}
						break;
					case LookupTable.DwellTime:
						for (int i = 0; i < pixelDwellsEnums.Count; i++)
						{
							// Values are compared as current-culture strings. For example, "16"
							// returns index 4.
							if (pixelDwellsEnums[i].ToString(CultureInfo.CurrentCulture) == System.Convert.ToString(value))
								return i;
						}
						break;
					default:
						break;
				}
			}

			catch { }
			return null;
		}

		#endregion
	}
}
