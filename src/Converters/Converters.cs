using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace NvrViewer.Converters
{
    /// <summary>Visible si hay texto no vacío, un número mayor que cero u otro valor no null; invertible con parámetro "invert".</summary>
    public class NotNullToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // String is tested before int. Whitespace-only text and int values of zero or less are
            // hidden, but other numeric types are always visible: "  " and 0 collapse, while 0L
            // and 0.0 show.
            bool has = value switch
            {
                string s => !string.IsNullOrWhiteSpace(s),
                int i => i > 0,
                null => false,
                _ => true,
            };
            // The match is exact and case-sensitive, so "Invert" does not invert.
            if (parameter as string == "invert") has = !has;
            return has ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
    }

    /// <summary>Color del punto de estado (verde conectado / gris desconectado).</summary>
    public class OnlineToBrushConverter : IValueConverter
    {
        private static readonly Brush Online = new SolidColorBrush(Color.FromRgb(0x3F, 0xC3, 0x80));
        private static readonly Brush Offline = new SolidColorBrush(Color.FromRgb(0x88, 0x8C, 0x94));

        /// <summary>
        /// The brushes are frozen because one static instance is shared by every binding; frozen
        /// brushes are read-only and usable from any thread.
        /// </summary>
        static OnlineToBrushConverter()
        {
            Online.Freeze();
            Offline.Freeze();
        }

        /// <summary>
        /// Only a boxed true gives Online; null or a non-bool value shows Offline.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is true ? Online : Offline;

        public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
    }

    /// <summary>
    /// Compara el primer valor con el segundo («connecting») y con el tercero («connected»).
    /// Sin <c>parameter</c>, devuelve <see cref="Visibility.Visible"/> cuando no coincide con ninguno.
    /// </summary>
    public class DeviceRowStateConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // A wrong value count or a null row collapses every variant, including the default
            // one.
            if (values is null || values.Length != 3 || values[0] is not { } row)
                return Visibility.Collapsed;

            // This is reference equality on object, so it only works for reference-type rows. Two
            // separately boxed equal ints, such as 5 and 5, never match.
            bool isConnecting = row == values[1];
            bool isConnected = row == values[2];

            bool show = parameter as string switch
            {
                "connecting" => isConnecting,
                "connected" => isConnected,
                _ => !isConnecting && !isConnected,
            };

            return show ? Visibility.Visible : Visibility.Collapsed;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }

    /// <summary>Devuelve el texto del parámetro como tooltip solo cuando hay más de una cámara.</summary>
    public class MultiCameraTooltipConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A non-int count counts as 0. A non-string parameter gives no tooltip.
            int count = value is int n ? n : 0;
            return count > 1 ? parameter as string : null;
        }

        public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
    }

    /// <summary>Color del subtítulo de la fila: resaltado cuando está seleccionada.</summary>
    public class RowSubtitleBrushConverter : IValueConverter
    {
        /// <summary>
        /// Alpha 0xD0 is 208/255, about 82% opaque white.
        /// </summary>
        private static readonly Brush Selected = new SolidColorBrush(Color.FromArgb(0xD0, 0xFF, 0xFF, 0xFF));
        private static readonly Brush Normal = new SolidColorBrush(Color.FromRgb(0x9A, 0xA3, 0xB2));

        static RowSubtitleBrushConverter()
        {
            Selected.Freeze();
            Normal.Freeze();
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => value is true ? Selected : Normal;

        public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
    }
}
