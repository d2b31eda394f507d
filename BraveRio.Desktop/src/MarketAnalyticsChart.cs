/*
 * Draws a bar chart of average price per square metre for each property type, taken from the
 * listings assigned to Items. Setting Items replaces the list and calls InvalidateVisual, which
 * makes WPF call OnRender again. OnRender groups and averages the listings, draws five horizontal
 * grid lines scaled to the largest average, then one rounded bar per group with its value above it
 * and its name below it. The chart reads its colours from four brush resources, and FindResource
 * throws if any of them is missing.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace BraveRio.Desktop;

internal sealed class MarketAnalyticsChart : FrameworkElement
{
    private IList<MarketListingViewModel> items = new List<MarketListingViewModel>();

    /// <summary>
    /// A null assignment becomes an empty list, so OnRender never sees null and shows the no-data
    /// message instead.
    /// </summary>
    public IList<MarketListingViewModel> Items { get { return items; } set { items = value ?? new List<MarketListingViewModel>(); InvalidateVisual(); } }
    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        double width = Math.Max(1, ActualWidth);
        double height = Math.Max(1, ActualHeight);
        Brush borderBrush = (Brush)FindResource("BorderBrush");
        Brush textBrush = (Brush)FindResource("TextBrush");
        Brush mutedBrush = (Brush)FindResource("MutedBrush");
        Brush accentBrush = (Brush)FindResource("AccentBrush");
        Typeface regular = new Typeface(new FontFamily("Segoe UI Variable Text, Segoe UI"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        Typeface semiBold = new Typeface(new FontFamily("Segoe UI Variable Text, Segoe UI"), FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
        // Listings without a positive price per square metre are left out. Missing and blank type
        // names share one group. The seven largest groups are kept.
        Dictionary<string, double> averages = items
            .Where(x => x.Property.PricePerSquareMeter > 0)
            .GroupBy(x => string.IsNullOrWhiteSpace(x.Property.PropertyType) ? "Другие" : x.PropertyType)
            .OrderByDescending(x => x.Count())
            .Take(7)
            .ToDictionary(x => x.Key, x => x.Average(y => y.Property.PricePerSquareMeter));
        if (averages.Count == 0)
        {
            DrawText(drawingContext, "Недостаточно данных для диаграммы", regular, 14, mutedBrush, new Point(18, 24));
            return;
        }
        double left = 74;
        double right = width - 18;
        double top = 22;
        double bottom = height - 46;
        // The plot area keeps 74 px on the left for axis labels and 46 px at the bottom for names,
        // so the chart draws nothing unless it is more than 92 px wide and 68 px high.
        if (right <= left || bottom <= top) return;
        // The largest average sets the full plot height, so its bar reaches the top grid line.
        double max = averages.Values.Max();
        Pen gridPen = new Pen(borderBrush, 1);
        for (int i = 0; i <= 4; i++)
        {
            double y = bottom - (bottom - top) * i / 4.0;
            drawingContext.DrawLine(gridPen, new Point(left, y), new Point(right, y));
            // Labels are in thousands and truncated. For max = 250000 they read 0, 62, 125, 187
            // and 250.
            DrawText(drawingContext, ((long)(max * i / 4.0 / 1000.0)).ToString("N0") + " тыс.", regular, 11, mutedBrush, new Point(4, y - 8));
        }
        double slot = (right - left) / averages.Count;
        // Each group gets an equal slot with the bar centred in it. For a width of 500 with 4
        // groups, the slot is 408 / 4 = 102 and the bar is min(68, 56.1) = 56.1 wide, offset 22.95
        // inside the slot.
        double barWidth = Math.Min(68, slot * 0.55);
        int index = 0;
        foreach (KeyValuePair<string, double> pair in averages)
        {
            double x = left + slot * index + (slot - barWidth) / 2.0;
            double barHeight = pair.Value / max * (bottom - top);
            drawingContext.DrawRoundedRectangle(accentBrush, null, new Rect(x, bottom - barHeight, barWidth, barHeight), 4, 4);
            // The average is cast to long before the integer division by 1000, so 187650.7 is
            // shown as 187.
            DrawText(drawingContext, ((long)pair.Value / 1000).ToString() + " тыс.", semiBold, 11, textBrush, new Point(x, bottom - barHeight - 20));
            DrawText(drawingContext, Trim(pair.Key, 13), regular, 11, mutedBrush, new Point(x, bottom + 10));
            index++;
        }
    }

    private void DrawText(DrawingContext dc, string value, Typeface typeface, double size, Brush brush, Point point)
    {
        dc.DrawText(new FormattedText(value, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip), point);
    }

    /// <summary>
    /// Shortens long text to exactly max characters, with an ellipsis as the last one. For max =
    /// 13, a 20-character name becomes its first 12 characters plus "…". Null, blank and short
    /// values come back unchanged.
    /// </summary>
    private static string Trim(string value, int max)
    {
        if (!string.IsNullOrWhiteSpace(value) && value.Length > max)
        {
            return value.Substring(0, max - 1) + "…";
        }
        return value;
    }
}
