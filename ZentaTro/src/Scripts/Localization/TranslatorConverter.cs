/*
 * Avalonia binding converter that treats the bound value as a translation key and returns
 * LocalizationService.GetText for it, using the key itself as the fallback. A value that is not a
 * string becomes a null key. The conversion works one way only, and ConvertBack throws.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;

namespace ZentaTro.Scripts.Localization
{
    public class TranslatorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var localization = AvaloniaLocator.CurrentMutable.GetService<LocalizationService>();
            var key = value as string;
            return localization.GetText(key, key);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
