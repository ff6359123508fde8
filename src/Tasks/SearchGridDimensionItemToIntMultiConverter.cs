/*
 * Builds a SearchGridDimensionItem from a bound int dimension and a double field of view, with
 * pixel size equal to the field of view divided by the dimension. ConvertBack returns the item's
 * Resolution for the first source and null for the second.
 */
using System;
using System.Windows.Data;
using System.Globalization;
using ThermoScientific.RAFA;

namespace RAFA.Tasks
{
    public class SearchGridDimensionItemToIntMultiConverter:IMultiValueConverter
    {
        #region IMultiValueConverter Members

        public object Convert(object[] value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // Values of any other boxed type fail the casts and yield null.
                int dimension = (int)value[0];
                double fov = (double)value[1];
                SearchGridDimensionItem item = new SearchGridDimensionItem(dimension);
                // The division is floating-point. For example, a field of view of 512.0 over a
                // dimension of 256 gives a pixel size of 2.0.
                item.PixelSize = fov / dimension;
                return item;
            }
            catch { } return null;
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, CultureInfo culture)
        {
            try
            {
                SearchGridDimensionItem item = (SearchGridDimensionItem)value;
                return new object[] { item.Resolution, null};
            }
            catch { } return null;
        }
        #endregion
    }
}
