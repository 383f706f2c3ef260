// Stand-in for WPF's PresentationFramework (System.Windows.Data.IValueConverter): WPF does not load under Mono,
// so the library references this assembly instead. Only the interface the library implements.
using System.Globalization;

namespace System.Windows.Data
{
	public interface IValueConverter
	{
		object Convert(object value, Type targetType, object parameter, CultureInfo culture);
		object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
	}
}
