using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Astrograph.Controls
{
    /// <summary>Tables and calendar grids, the pictures made of rows and cells.</summary>
    public static class Vis
    {
        /// <summary>A table: a gold header row over rows of ink text, every other row shaded.
        /// A header may be "" (a column of marks such as "◄ now"); a null cell shows empty.</summary>
        public static FrameworkElement Table(string[] headers, List<string[]> rows)
        {
            // The class's own Grid method hides the WPF type in expressions, so it is named in full.
            System.Windows.Controls.Grid g = new System.Windows.Controls.Grid();
            // The last column takes what width is left, so the table fills the frame it is put in.
            for (int j = 0; j < headers.Length; j++)
                g.ColumnDefinitions.Add(new ColumnDefinition
                { Width = j == headers.Length - 1 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
            for (int i = 0; i <= rows.Count; i++) g.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Color gold = Schemes.Gold, ink = Schemes.Ink;
            Put(g, new Border { Background = new SolidColorBrush(Color.FromArgb(28, gold.R, gold.G, gold.B)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(96, gold.R, gold.G, gold.B)),
                BorderThickness = new Thickness(0, 0, 0, 1) }, 0, 0, headers.Length);
            for (int j = 0; j < headers.Length; j++) Put(g, Cell(headers[j], 12.5, gold, true), 0, j, 1);
            for (int i = 0; i < rows.Count; i++)
            {
                if (i % 2 == 1)
                    Put(g, new Border { Background = new SolidColorBrush(Color.FromArgb(10, ink.R, ink.G, ink.B)) }, i + 1, 0, headers.Length);
                for (int j = 0; j < rows[i].Length; j++) Put(g, Cell(rows[i][j], 13, ink, false), i + 1, j, 1);
            }
            return new Border
            {
                Child = g, Padding = new Thickness(2), CornerRadius = new CornerRadius(8),
                Background = new SolidColorBrush(Color.FromRgb(11, 14, 42)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(64, gold.R, gold.G, gold.B)), BorderThickness = new Thickness(1),
            };
        }

        /// <summary>A calendar of rows × cols square cells of cellSize px: the big cells[i] over
        /// the small subs[i], current[i] picked out in gold. Null cells stay empty.</summary>
        public static FrameworkElement Grid(int rows, int cols, string[] cells, string[] subs, bool[] current, double cellSize)
        {
            Canvas c = Schemes.New(cols * cellSize, rows * cellSize);
            for (int i = 0; i < rows * cols; i++)
            {
                if (cells[i] == null) continue;
                double x = i % cols * cellSize, y = i / cols * cellSize;
                bool now = current[i];
                Schemes.Box(c, x + 3, y + 3, cellSize - 6, cellSize - 6, now ? Schemes.Gold : Schemes.Azure,
                    now ? Schemes.Gold : Schemes.Hair, now);
                Schemes.T(c, x + cellSize / 2, y + cellSize * 0.2, cells[i], cellSize * 0.26, now ? Schemes.Gold : Schemes.Ink, true, now);
                Schemes.T(c, x + cellSize / 2, y + cellSize * 0.64, subs[i], 11, now ? Schemes.Ink : Schemes.Dim, true);
            }
            return c;
        }

        /// <summary>A table cell's text, wrapped past 320 px, in the font stack of the canvas text.</summary>
        static TextBlock Cell(string text, double size, Color color, bool bold)
        {
            return new TextBlock
            {
                Text = text ?? "", FontSize = size, Foreground = new SolidColorBrush(color),
                FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI, Segoe UI Symbol"),
                FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
                TextWrapping = TextWrapping.Wrap, MaxWidth = 320, Margin = new Thickness(10, 5, 10, 5),
                VerticalAlignment = VerticalAlignment.Center,
            };
        }

        static void Put(System.Windows.Controls.Grid g, UIElement e, int row, int col, int span)
        {
            System.Windows.Controls.Grid.SetRow(e, row);
            System.Windows.Controls.Grid.SetColumn(e, col);
            System.Windows.Controls.Grid.SetColumnSpan(e, span);
            g.Children.Add(e);
        }
    }
}
