/*
 * Gives chainable WPF helpers for building layouts in code. Each setter changes one property or
 * attached property and returns the element it was given, so calls can be strung together. The Add
 * overloads place children in grids, dock panels and other panels. ToImage and FindLogicalChildren
 * handle sizing bitmaps and searching the logical tree.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using static Flux.API.Globals;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace RightAngle
{
	public static class WPFExtensions
	{
		/// <summary>
		/// Sets the grid row and column before adding the element, and returns the grid for further
		/// chaining.
		/// </summary>
		public static Grid Add(this Grid grid, UIElement elem, int row, int column)
		{
			Grid.SetColumn(elem, column);
			Grid.SetRow(elem, row);
			grid.Children.Add(elem);
			return grid;
		}

		/// <summary>
		/// Places the element in the first column of the given row.
		/// </summary>
		public static Grid Add(this Grid grid, UIElement elem, int row) => grid.Add(elem, row, 0);

		/// <summary>
		/// Skips a null element. For a StackPanel receiver, the non-generic StackPanel overload
		/// below is chosen instead.
		/// </summary>
		public static T Add<T>(this T sp, UIElement elem) where T : Panel
		{
            if (elem != null)
				sp.Children.Add(elem);
			return sp;
		}

		/// <summary>
		/// With the default NaN width the column keeps WPF's default star width. For example,
		/// AddColumn(100) gives 100 pixels and AddColumn(2, GridUnitType.Star) gives 2*.
		/// </summary>
		public static Grid AddColumn(this Grid grid, double width = double.NaN, GridUnitType type = GridUnitType.Pixel)
		{
            var cd = new ColumnDefinition();
			if (!width.IsNaN())
				cd.Width = new GridLength(width, type);
			grid.ColumnDefinitions.Add(cd);
			return grid;
		}

		/// <summary>
		/// With the default NaN height the row keeps WPF's default star height. Otherwise the
		/// height uses the given unit type.
		/// </summary>
		public static Grid AddRow(this Grid grid, double height = double.NaN, GridUnitType type = GridUnitType.Pixel)
		{
            var rd = new RowDefinition();
			if (!height.IsNaN())
				rd.Height = new GridLength(height, type);
			grid.RowDefinitions.Add(rd);
			return grid;
		}

		/// <summary>
		/// Returns FrameworkElement, so the element's own type is lost for later chained calls.
		/// </summary>
		public static FrameworkElement SetDock(this FrameworkElement elem, Dock dock)
		{
			DockPanel.SetDock(elem, dock);
			return elem;
		}

		public static T SetMargin<T>(this T elem, double left, double top, double right, double bottom) where T : FrameworkElement
		{
			elem.Margin = new Thickness(left, top, right, bottom);
            return elem;
		}

		public static T SetMargin<T>(this T elem, double thick) where T : FrameworkElement
		{
            elem.Margin = new Thickness(thick);
            return elem;
        }

        public static TextBlock SetFgrd(this TextBlock text, Brush brush)
        {
            text.Foreground = brush;
            return text;
        }

		/// <summary>
		/// Last: stretch direction
		/// </summary>
		public static DockPanel Add(this DockPanel panel, UIElement elem, Dock dock)
		{
			DockPanel.SetDock(elem, dock);
			panel.Children.Add(elem);
			return panel;
		}

		/// <summary>
		/// Being non-generic, this overload wins over the generic Panel one for StackPanel
		/// receivers, so it adds whatever it is given, null included.
		/// </summary>
		public static StackPanel Add(this StackPanel sp, UIElement elem)
		{
			sp.Children.Add(elem);
			return sp;
		}

		public static T Set<T>(this T elem, HorizontalAlignment align) where T : FrameworkElement
		{
            elem.HorizontalAlignment = align;
            return elem;
		}

		public static T SetLeft<T>(this T elem, double length) where T : FrameworkElement
		{
			Canvas.SetLeft(elem, length);
            return elem;
		}

		public static T SetTop<T>(this T elem, double length) where T : FrameworkElement
		{
			Canvas.SetTop(elem, length);
            return elem;
		}

		public static T SetBottom<T>(this T elem, double length) where T : FrameworkElement
		{
			Canvas.SetBottom(elem, length);
            return elem;
		}

		/// <summary>
		/// Takes an int size even though MinWidth is a double.
		/// </summary>
		public static T SetMinWidth<T>(this T elem, int size) where T : FrameworkElement
		{
            elem.MinWidth = size;
            return elem;
        }

		public static TextBlock Set(this TextBlock tb, TextAlignment align)
		{
			tb.TextAlignment = align;
            return tb;
		}

		public static T Set<T>(this T elem, VerticalAlignment align) where T : FrameworkElement
		{
            elem.VerticalAlignment = align;
            return elem;
        }

		public static T SetWidth<T>(this T elem, double width) where T : FrameworkElement
		{
            elem.Width = width;
            return elem;
		}

        public static T SetHeight<T>(this T elem, double height) where T : FrameworkElement
        {
            elem.Height = height;
            return elem;
        }

        public static TextBlock SetTBLFontSize(this TextBlock elem, int size)
        {
            elem.FontSize = size;
            return elem;
        }

        public static TextBox SetTBFontSize(this TextBox elem, int size)
        {
            elem.FontSize = size;
            return elem;
        }

        public static TextBox SetVContentAlignment(this TextBox elem, VerticalAlignment vel)
        {
            elem.VerticalContentAlignment = vel;
            return elem;
        }

        public static TextBox SetBorder(this TextBox elem, int size)
        {
            elem.BorderThickness = Geo.Thk(size);
            return elem;
        }

        public static Panel SetBGColor(this Panel elem, Brush clr)
        {
            elem.Background = clr;
            return elem;
        }

        /// <summary>
        /// Turns horizontal and vertical scrolling on or off together.
        /// </summary>
        public static T SetScrollable<T>(this T elem, bool val) where T : IScrollInfo
        {
            elem.CanHorizontallyScroll = val;
            elem.CanVerticallyScroll = val;
            return elem;
        }

        public static Border SetBorderBGColor(this Border elem, Brush clr)
        {
            elem.Background = clr;
            return elem;
        }

        public static ScrollViewer SetVScrollViewer(this ScrollViewer elem, ScrollBarVisibility val)
        {
            elem.VerticalScrollBarVisibility = val;
            return elem;
        }

        public static ScrollViewer SetHScrollViewer(this ScrollViewer elem, ScrollBarVisibility val)
        {
            elem.HorizontalScrollBarVisibility = val;
            return elem;
        }

        public static TabControl SetTabFontSize(this TabControl elem, int size)
        {
            elem.FontSize = size;
            return elem;
        }

        public static TabControl SetTabBGColor(this TabControl elem, Brush clr)
        {
            elem.Background = clr;
            return elem;
        }

        /// <summary>
        /// Returns FrameworkElement, so Button-only setters can't be chained after it.
        /// </summary>
        public static FrameworkElement SetBtnBGColor(this Button elem, Brush clr)
        {
            elem.Background = clr;
            return elem;
        }

        public static Button SetBtnBColor(this Button elem, Brush clr)
        {
            elem.BorderBrush = clr;
            return elem;
        }

        /// <summary>
        /// Replaces the button's content with an image loaded from path, read as a relative URI.
        /// </summary>
        public static Button SetContent(this Button elem, string path)
        {
            elem.Content = new System.Windows.Controls.Image()
            {
                Source = new BitmapImage(new Uri(path, UriKind.Relative))
            };
            return elem;
        }

        public static Color ToColor(this Flux.API.Color32 color)
        {
            // Color.FromArgb takes alpha first, so the components are reordered to A, R, G, B.
            return Color.FromArgb(color.A, color.R, color.G, color.B);
        }

        /// <summary>
        /// Returns null for a null bitmap.
        /// </summary>
        public static Image ToImage(this BitmapSource bmp, int width = 0, int height = 0)
        {
            if (bmp == null)
                return null;

            // By default the image keeps its pixel size. A BitmapImage is scaled by 96 over its
            // DPI, so a 200-pixel bitmap at 192 DPI becomes 100 units wide.
            var dpmult = 1.0;
            if (bmp is BitmapImage bi)
                dpmult = 96.0 / bi.DpiX;

            // A non-zero width takes precedence over height and fixes the scale for both sides,
            // keeping the aspect ratio. For example, width 50 on a 200-pixel bitmap gives factor
            // 0.25.
            if (width != 0)
                dpmult = (double)width / bmp.PixelWidth;
            else if (height != 0)
                dpmult = (double)height / bmp.PixelHeight;

            var elem = new Image()
            {
                Width = bmp.PixelWidth * dpmult,
                Height = bmp.PixelHeight * dpmult,
                Stretch = Stretch.UniformToFill,
                Source = bmp,
            };

            return elem;
        }

        /// <summary>
        /// Lazily walks the logical tree depth first, returning each match before its own
        /// descendants. A null predicate matches every child of type T. The search starts only when
        /// the result is enumerated.
        /// </summary>
        public static IEnumerable<T> FindLogicalChildren<T>(this DependencyObject elem, Func<T, bool> predicate) where T : DependencyObject
        {
            if (elem != null)
            {
                foreach (var item in LogicalTreeHelper.GetChildren(elem))
                {
                    if (item is T asType)
                    {
                        if (predicate == null || predicate(asType))
                            yield return asType;
                    }

                    // Logical children that are not DependencyObjects, such as plain strings, are
                    // not searched further.
                    var se = item as DependencyObject;
                    if (se != null)
                    {
                        foreach(var subchild in FindLogicalChildren<T>(se, predicate))
                        {
                            yield return subchild;
                        }
                    }
                }
            }
        }
    }
}
