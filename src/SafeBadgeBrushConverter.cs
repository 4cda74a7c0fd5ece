/*
 * Maps a binding value to one of two shared solid brushes for a badge; it converts one way only,
 * so ConvertBack throws.
 */
using System;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace DiskWise;

public sealed class SafeBadgeBrushConverter : IValueConverter
{
    private static readonly SolidColorBrush Safe = new(Color.FromArgb(255, 12, 163, 12));
    private static readonly SolidColorBrush Review = new(Color.FromArgb(255, 195, 194, 183));

    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Only a boxed true gets the green brush; false, null or any non-bool value gets the grey
        // one.
        return value is true ? Safe : Review;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
