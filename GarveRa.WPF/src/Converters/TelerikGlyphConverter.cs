using System;
using System.Globalization;
using System.Windows.Data;

namespace GarveRa.WPF.Converters;

/// <summary>
/// Converter to map semantic icon names to Telerik glyph character codes.
/// </summary>
public class TelerikGlyphConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is string iconName)
        {
            // Map semantic icon names to Telerik glyph codes
            return iconName switch
            {
                "Upload" => "\uE6A7", // upload
                "Download" => "\uE6A8", // download
                "Import" => "\uE6A7", // upload
                "Export" => "\uE6A8", // download
                "Settings" => "\uE13A", // settings
                "Home" => "\uE80F", // home
                "User" => "\uE779", // user
                "File" => "\uE8A5", // document
                "Folder" => "\uE8B7", // folder
                "Search" => "\uE721", // search
                "Refresh" => "\uE72C", // refresh
                "Add" => "\uE710", // add
                "Edit" => "\uE70F", // edit
                "Delete" => "\uE74D", // delete
                "Save" => "\uE74E", // save
                "Cancel" => "\uE711", // cancel
                "Check" => "\uE930", // check
                "Close" => "\uE8BB", // close
                _ => "\uE6A7", // default to upload icon
            };
        }

        // If it's not a string, return as-is
        return value;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }
}
