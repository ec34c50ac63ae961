/*
 * Converts a System.Drawing.Icon into a WPF ImageSource, so system icons can be shown in an Image.
 */
namespace QUANETIX.Objects;

using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

public class IconToImageSourceConverter : IValueConverter
{
    /// <summary>
    /// Anything other than an Icon gives null.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo? culture)
    {
        if (value is System.Drawing.Icon icon)
        {
            return Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }
        return null;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo? culture)
    {
        throw new NotSupportedException();
    }
}
