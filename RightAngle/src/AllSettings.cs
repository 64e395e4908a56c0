/*
 * Builds a settings editor by reflecting over an object: each nested object reachable through its
 * properties becomes a radio-button tab, and checking a tab rebuilds the content area with one
 * labelled control per property plus a button for each command method. The constructor adds tabs
 * recursively through AddTabItem, drops tabs whose Refresh yields no controls, and then checks the
 * tab matching subObj, whose Checked handler calls Refresh. Refresh passes each property to
 * MakeControl, which picks a combo box, table, list box, check box or text box; edits reach the
 * object through property setters or a two-way binding. Public methods on the edited object, found
 * by name, steer the UI: Filter, Get…Values, Get…Range, GetMeasure and GetXL. The static
 * UserLevel, compared with each Level attribute, decides which settings are read-only and which
 * commands are hidden.
 */
namespace RightAngle;

using Flux.API;
using Flux;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Data;
using System.Windows.Shapes;

using HorizontalAlignment = System.Windows.HorizontalAlignment;
using TextBox = System.Windows.Controls.TextBox;

internal sealed class AllSettings : Grid
{
    /// <summary>
    /// Width of every property label; MakeCheckBox's left margin of 404 is this plus the 4-pixel
    /// panel margin, so check boxes line up with the other controls.
    /// </summary>
    const int LabelWidth = 400;

    /// <summary>
    /// The root object being edited; it is passed back to the owner when a RegenTab property
    /// changes.
    /// </summary>
    readonly object mObject ;
    /// <summary>
    /// Cleared after the first RegenTab edit hands the object back to the owner.
    /// </summary>
    EditSettings? mOwner;
    readonly DockPanel mDockPanel = new DockPanel();
    readonly ScrollViewer mScroller;
    readonly DockPanel mContentPanel = new DockPanel { Margin = new Thickness(0, 8, 8, 8) };
    /// <summary>
    /// Left column holding one RadioButton per tab; each button's Tag is the object whose settings
    /// it shows.
    /// </summary>
    readonly StackPanel mPanel = new StackPanel();
    /// <summary>
    /// Rebuilt by every Refresh; holds group header Borders and one horizontal StackPanel per
    /// property.
    /// </summary>
    readonly StackPanel mContent = new StackPanel();
    readonly Border mContentBorder = new Border() { CornerRadius = new CornerRadius(6,12,12,12) };
    /// <summary>
    /// Holds one button per command method of the current tab; Refresh clears and refills it.
    /// </summary>
    readonly StackPanel mCmds = new StackPanel() { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Cache of resource lookups so each style key is resolved through FindResource only once.
    /// </summary>
    readonly Dictionary<string, Style?> mStyles = new ();

    public AllSettings (EditSettings owner, object obj, object? subObj )
    {
        mObject = obj;
        mOwner = owner;
        // A list becomes one top-level tab per item, and each item's nested objects become further
        // tabs; any other object is not a tab itself, and only its nested objects are.
        if ( obj is IList iList)
        {
            foreach ( object item in iList )
            {
                // An item can hide itself by exposing a public parameterless SkipinUI method that
                // returns true.
                var skipinUI = item.GetType().GetMethod("SkipinUI");
                if (skipinUI != null && (bool)skipinUI.Invoke(item, null)) continue;
                // The counter supplies a fallback caption; AddTabItem replaces it with the item's
                // public Name property when one exists.
                AddTabItem(item, (++mIncrement).ToString(), null, true);
            }
        }
        else
        {
            AddTabItem(mObject, " ", null);
        }
        Children.Add(mDockPanel);
        mPanel.SetMargin(0, 15, 0, 0);
        // mScroller has to exist before CheckAndRemove runs, because Refresh builds group headers
        // whose width is read from mScroller.Width.
        mScroller = UI.MakeScrollViewer(mContentPanel
                                                , PanningMode.Both
                                                , ScrollBarVisibility.Auto
                                                , ScrollBarVisibility.Auto);
        mDockPanel.Add(mScroller);
        // mPanel holds the tab buttons and mCmds docks right; mContentBorder is added last, so
        // under DockPanel's default last-child fill it takes the remaining space.
        mContentPanel.Add(mPanel).Add(mCmds, Dock.Right).Add(mContentBorder);
        mContentBorder.Child = mContent;
        mContentBorder.Background = RBrushes.WinBgrd;
        mCmds.Background = Brushes.Transparent;
        // Runs Refresh once per tab to find the empty ones, so this must come before Init, which
        // then refreshes the tab that is actually shown.
        CheckAndRemove();
        Init(subObj);
    }
    /// <summary>
    /// Caption lookup: if the name parses as an SC member it goes through that member's X,
    /// otherwise through the string's X; if the result is unchanged the name is split by UnCamel
    /// instead.
    /// </summary>
    internal static string Translate(string name)
    {
        string s = Enum.TryParse<SC>(name, out var sc) ? sc.X() : name.X();
        if (s == name) s = name.UnCamel();
        return s;
    }
    /// <summary>
    /// Removes tabs that would show nothing, such as objects with no displayable properties. It
    /// refreshes each tab and checks whether mContent ends up empty or holding only Border headers
    /// (0 == 0 counts as empty). Buttons are collected first and removed afterwards, because the
    /// children collection cannot change while it is being enumerated.
    /// </summary>
    void CheckAndRemove()
    {
        List<RadioButton> removers = new ();
        foreach (RadioButton rb in mPanel.Children.OfType<RadioButton>())
        {
            Refresh(rb.Tag);
            if (mContent.Children.Count == mContent.Children.OfType<Border>().Count())
            {
                removers.Add(rb);
            }
        }
        foreach (RadioButton rb in removers)
        {
            mPanel.Children.Remove(rb);
        }
    }
    /// <summary>
    /// Checks the tab whose Tag is the same reference as subObj, or the first tab; setting
    /// IsChecked raises Checked, which fills the content through Refresh. With no tabs left, the
    /// content area stays as the last CheckAndRemove refresh left it.
    /// </summary>
    void Init(object? subObj)
    {
        mDockPanel.SetBGColor(RBrushes.Level2Bgrd).SetMargin(0.25);
        if (mPanel.Children.Count > 0)
        {
            RadioButton? rb = null;
            if (subObj != null) rb = mPanel.Children.OfType<RadioButton>().FirstOrDefault(a => a.Tag == subObj);
            rb ??= mPanel.Children.OfType<RadioButton>().First();
            rb.IsChecked = true;
        }
    }
    /// <summary>
    /// Static, so every instance shares one level; it starts at -1, which makes every property
    /// carrying a Level attribute of 0 or more read-only.
    /// </summary>
    internal static int UserLevel { get => sUserLevel; set => sUserLevel = value; }
    /// <summary>
    /// A property is read-only when it has no setter or when the user level is below its Level
    /// attribute; for example, UserLevel 2 against Level 3 gives read-only, and against Level 2
    /// gives editable.
    /// </summary>
    static bool IsReadOnly (PropertyInfo pi)
    {
        if (!pi.CanWrite) return true;
        bool retVal = false;
        var attr = pi.GetCustomAttribute<LevelAttribute>();
        if (attr != null)
        {
            retVal = sUserLevel < attr.Level;
        }
        return retVal;
    }
    /// <summary>
    /// Type names used in two ways: as element types of vector properties that MakeControl shows in
    /// a list box or table, and as property types that AddTabItem never turns into tabs.
    /// </summary>
    static readonly string[] sTypes = { "Double", "Int64", "Byte", "String", "Boolean", "Int32", "Double[]", "Int16", "Single", "String[]" , "AxisCorrection"};
    static int sUserLevel = -1;
    /// <summary>
    /// Static, so the fallback tab captions keep counting up across every instance rather than
    /// restarting at 1.
    /// </summary>
    static int mIncrement = 0;

    /// <summary>
    /// Picks the control by property type, in this order: enums, then vectors of a listed element
    /// type (AxisCorrection gets a table), then Boolean, and anything else falls through to a text
    /// box.
    /// </summary>
    void MakeControl (object o, PropertyInfo pi, string name)
    {
        if (pi.PropertyType.IsEnum)
        {
            MakeComboBox(o, pi, name);
            return;
        }

        if (pi.PropertyType.IsVector(out var type) && sTypes.IndexOf(type.Name) >= 0)
        {
            if (type.Name == "AxisCorrection")
            {
                MakeTable(o, pi, name);
                return;
            }
            else
            {
                MakeListBox(o, pi, name);
                return;
            }
        }

        if (pi.PropertyType.Name == nameof(Boolean))
        {
            MakeCheckBox(o, pi, name);
            return;
        }

        MakeTextBox(o, pi, name); 
    }
    void MakeCmdButton (object o, MethodInfo info, string name)
    {
        Button btn = new()
        {
            Content = name,
            Margin = Geo.Thk(10),
            Style = GetStyle("RABtnStyle")
        };
        mCmds.Add(btn);
        // Handlers run in the order they were added, so the command executes before the Regen
        // refresh below rebuilds the tab to show its effect.
        btn.Click += (ob, e) =>
        {
            info.Invoke(o, null);
        };
        if ( info.GetCustomAttribute<RegenAttribute>() != null )
        {
            btn.Click += (ob, e) =>
            {
                Refresh(o);
            };
        }
    }
    /// <summary>
    /// Adds a header to mContent only when the property carries GroupSettings. The first header
    /// gets a top margin of 6 and later ones 12, and the border is the measured text height plus 3.
    /// </summary>
    Border? MakeGroupHeader(PropertyInfo pi)
    {
        var gsa = pi.GetCustomAttribute<GroupSettingsAttribute>();
        if (gsa == null) return null;
        bool first = mContent.Children.Count == 0;
        TextBlock tb1 = new TextBlock { Text = gsa.StrID.XLTranslate() }
            .SetTBLFontSize(24)
            .SetFgrd(RBrushes.Text)
            .SetMargin(6, 5, 6, 1);
        double height = tb1.StdMeasure().Height;
        Border border = new Border() {
            Child = tb1,
            Height = height + 3,
            Margin = Geo.Thk(2, first ? 6 : 12, 12, 0)};
        border.SetBorderBGColor(RBrushes.SettingsHeader)
            .SetWidth(mScroller.Width);
        mContent.Children.Add(border);
        return border;
    }
    void MakeComboBox (object o, PropertyInfo pi, string name)
    {
        StackPanel panel = new StackPanel() { Orientation = Orientation.Horizontal, Margin = Geo.Thk(4)};
        // An optional Get{Property}Values method narrows the choices, but it is used only when its
        // return type's element type is the property's own enum type.
        var mi = o.GetType().GetMethod("Get" + pi.Name + "Values");
        IList evals = Enum.GetValues(pi.PropertyType);
        if (mi != null && mi.ReturnType.IsVector(out var tcb) && tcb == pi.PropertyType)
        {
            evals = mi.Invoke(o, null) as IList;
        }

        // An optional GetXL(Enum) method on the object supplies the display text; without it each
        // value goes through X.
        MethodInfo? method = o.GetType().GetMethod("GetXL");
        List<string> items = new ();
        for ( int i = 0; i < evals.Count; i++ )
        {
            Enum theEnum = (Enum)evals[i];
            string? s = method != null ? method.Invoke(o, new object[] { theEnum }) as string : theEnum.X();
            items.Add(s);
        }
        ComboBox cb = new ComboBox()
        {
            Width = 130,
            Height = 27,
            FontSize = 19,
            ItemsSource = items,
            Margin = Geo.Thk(4),
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = RBrushes.CtrlBgrd,
            Foreground = RBrushes.Text,
            IsReadOnly = IsReadOnly(pi)
        };
        if (cb.IsReadOnly)
        {
            cb.IsEnabled = false;
            cb.Foreground = RBrushes.DimBrush;
            cb.Background = RBrushes.Color192;
        }
        // A current value missing from the offered list is written back as the first choice.
        // Building the UI can therefore change the object.
        int index = evals.IndexOf(pi.GetValue(o));
        if (index == -1)
        {
            index = 0;
            pi.SetValue(o, evals[0]);
        }
        // Selection is set before the SelectionChanged handler is attached, so the initial index
        // neither writes the property nor triggers a refresh.
        cb.SelectedIndex = index;
        cb.SelectionChanged += (s, e) =>
        {
            SetValue (o, pi, evals[cb.SelectedIndex]);
            if ( pi.GetCustomAttribute<RegenAttribute>() != null )
            {
                // Regen rebuilds the whole tab, this combo box included, so dependent settings can
                // appear, disappear or change range.
                Refresh(o);
            }
            if ( pi.GetCustomAttribute<RegenTabAttribute>() != null )
            {
                // Passes the checked tab's Tag, the same kind of value the constructor takes as
                // subObj to choose its starting tab.
                object? tag = mPanel.Children.OfType<RadioButton>().FirstOrDefault(a => a.IsChecked == true)?.Tag;
                mOwner.Edit(mObject, tag);
                mOwner = null;
            }
        };
        panel.Add(MakeLabel(name));
        panel.Add(cb);
        // A null attribute still yields a blank placeholder, which keeps the columns aligned.
        panel.Add(MakeAttribLabel(pi.GetCustomAttribute<MeasureAttribute>()));
        if ( cb.IsReadOnly )
        {
            panel.Add(MakeAttribLabel(pi.GetCustomAttribute<LevelAttribute>()));
        }
        mContent.Add(panel);
    }
    static TextBlock MakeLabel (string text)
    {
        TextBlock lbl = new TextBlock()
        {
            Text = text,
            Margin = new Thickness(0, 0, 0, 1)
        };
        lbl.Set(TextAlignment.Right);
        lbl.SetTBLFontSize(19)
           .SetFgrd(RBrushes.Text)
           .SetWidth(LabelWidth)
           .Set(VerticalAlignment.Center);
        return lbl;
    }
    void MakeCheckBox (object o, PropertyInfo pi, string name)
    {
        StackPanel panel = new StackPanel()
        {
            Orientation = Orientation.Horizontal,
            Margin = Geo.Thk(404, 4, 4, 4)
        };
        CheckBox cb = new CheckBox()
        {
            VerticalContentAlignment = VerticalAlignment.Center,
            Content = name,
            Margin = Geo.Thk(4),
            Foreground = RBrushes.Text,
            Background = RBrushes.CheckboxBgrd,
            IsEnabled = !IsReadOnly(pi),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        if (cb.IsEnabled == false)
        {
            cb.Foreground = RBrushes.DimBrush;
            cb.Background = RBrushes.UIReadOnlyBgrd;
        }
        // IsChecked is set before the Checked and Unchecked handlers are attached, so showing the
        // current value does not write it back or refresh.
        cb.IsChecked = (bool)pi.GetValue(o);
        bool regen = pi.GetCustomAttribute<RegenAttribute>() != null;
        cb.Checked += (s,e) =>
        {
            SetValue (o, pi, true);
            if (regen) Refresh(o);
        };
        cb.Unchecked += (s,e) =>
        {
            SetValue (o, pi, false);
            if (regen) Refresh(o);
        };
        panel.Add(cb);
        if ( cb.IsEnabled == false )
        {
            panel.Add(MakeAttribLabel(pi.GetCustomAttribute<LevelAttribute>()));
        }
        mContent.Add(panel);
    }
    /// <summary>
    /// Shows a vector of AxisCorrection as an auto-column grid. Items are bound only for a property
    /// named Corrections, and other names get an empty grid.
    /// </summary>
    void MakeTable (object o, PropertyInfo pi, string name)
    {
        var data = pi.GetValue(o);
        if (data == null) return;
        StackPanel panel = new StackPanel() { Orientation = Orientation.Horizontal, Margin = Geo.Thk(4) };
        DataGrid dg = new DataGrid()
        {
            IsReadOnly = IsReadOnly(pi),
            RowHeaderWidth = 0,
            CanUserSortColumns = false,
            Margin = Geo.Thk(4),
            AutoGenerateColumns = true,
            Background = Brushes.Transparent,
            BorderThickness = Geo.Thk(0)
        };
        if (pi.Name == "Corrections")
        {
            dg.ItemsSource = data as List<AxisCorrection>;
        }
        panel.Add(MakeLabel(name));
        panel.Add(dg);
        if (dg.IsReadOnly)
        {
            panel.Add(MakeAttribLabel(pi.GetCustomAttribute<LevelAttribute>()));
        }
        mContent.Add(panel);
    }
    /// <summary>
    /// Shows a list's items for viewing only; no selection or edit is written back to the object.
    /// </summary>
    void MakeListBox (object o, PropertyInfo pi, string name)
    {
        IList? items = (IList?)pi.GetValue(o, null);
        if (items == null) return;
        StackPanel panel = new StackPanel() { Orientation = Orientation.Horizontal, Margin = Geo.Thk(4) };
        ListBox lbx = new ListBox()
        {
            IsEnabled = !IsReadOnly(pi),
            ItemsSource = items,
            Width = 130,
            Height = 100,
            Margin = Geo.Thk(4),
            VerticalContentAlignment = VerticalAlignment.Center,
            Background = RBrushes.CtrlBgrd
        };
        panel.Add(MakeLabel(name));
        panel.Add(lbx);
        if (lbx.IsEnabled == false)
        {
            panel.Add(MakeAttribLabel(pi.GetCustomAttribute<LevelAttribute>()));
        }
        mContent.Add(panel);
    }
    void MakeTextBox (object o, PropertyInfo pi, string name)
    {
        StackPanel panel = new StackPanel() { Orientation = Orientation.Horizontal, Margin = Geo.Thk(4) };
        object? current = pi.GetValue(o);
        string curval = current == null ? "" : current.ToString();
        // The range comes from the Range attribute, and a Get{Property}Range method returning
        // Tuple<double,double> overrides it. Both are then multiplied by the measure's scale into
        // display units; for example, 0..10 with scale 1000 becomes 0..10000.
        RangeAttribute? ra = pi.GetCustomAttribute<RangeAttribute>();
        MeasureAttribute? ma = GetMeasure(o, pi);

        bool hasRange = ra != null;
        double min = 0;
        double max = 0;
        if (ra != null)
        {
            min = ra.Min;
            max = ra.Max;
        }
        MethodInfo? mi = GetRangeMethod(o, pi);
        if (mi != null)
        {
            hasRange = true;
            var range = (mi.Invoke(o, null) as Tuple<double, double>)!;
            (min, max) = (range.Item1, range.Item2);
        }
        var scale = UI.GetScale(ma?.Value ?? EMeasure.None);
        min *= scale;
        max *= scale;
        // String properties get a plain text box, and every other type gets a numeric edit limited
        // to the scaled range.
        var textBox = pi.PropertyType == typeof(string)
            ? new RTextBox(140) { Owner = EditSettings.It}
            : new RNumericEdit(0, 140){ Min = min, Max = max, Owner = EditSettings.It};
        textBox.IsReadOnly = IsReadOnly(pi);
        textBox.BorderThickness = Geo.Thk(1);
        textBox.Margin = Geo.Thk(4);
        textBox.Foreground = RBrushes.Text;
        textBox.FontSize = 19;
        textBox.Background = RBrushes.TextBoxBgrd;
        // Tab order follows build order; Refresh resets the counter to 1 on each rebuild.
        textBox.TabIndex = mTabIndex++;
        if (textBox.IsReadOnly)
        {
            textBox.IsEnabled = false;
            textBox.Foreground = RBrushes.DimBrush;
            textBox.Background = RBrushes.UIReadOnlyBgrd;
        }
        textBox
            .SetVContentAlignment(VerticalAlignment.Center)
            .SetWidth(130)
            .SetHeight(27);

        ValidationRule? thisRule = null;
        if (!textBox.IsReadOnly)
        {
            // Two-way binding with PropertyChanged updates writes every keystroke through
            // UnitConverter, with the measure as its parameter. Exceptions from the converter or
            // setter show up as validation errors.
            Binding myBinding = new Binding
            {
                Path = new PropertyPath(pi.Name),
                Source = o,
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                ValidatesOnExceptions = true,
                NotifyOnValidationError = true,
                Converter = UnitConverter.It,
                ConverterParameter = ma
            };
            // Only int and double properties get a validation rule, so other numeric types with a
            // range are limited only by the numeric edit's Min and Max. The int rule truncates the
            // bounds, so 2.7 becomes 2.
            if (hasRange)
            {
                if (pi.PropertyType == typeof(int))
                {
                    myBinding.ValidationRules.Add(thisRule = new IntValidation { Min = (int)min, Max = (int)max});
                }
                if (pi.PropertyType == typeof(double))
                {
                    myBinding.ValidationRules.Add(thisRule = new DoubleValidation(min, max, o, mi) { Scale = scale });
                }
            }
            textBox.SetBinding(TextBox.TextProperty, myBinding);
            textBox.AddHandler(Validation.ErrorEvent, new RoutedEventHandler(OnValidationError));
        }
        else
        {
            // Read-only values are not bound: the text is the scaled value captured once at build
            // time and does not follow later changes.
            object? value = pi.GetValue(o);
            string s = value switch
            {
                double d => (d * scale).ToS(RALib.DecimalPlace),
                int i => (i * scale).ToS(RALib.DecimalPlace),
                not null => value.ToString()!,
                null => string.Empty
            };
            textBox.Text = s;
        }
        // OnFocusChangeRange reads this tuple back to find the object, property and rule to
        // update.
        textBox.Tag = (o, pi, thisRule);

        panel.Add(MakeLabel(name));
        panel.Add(textBox);
        panel.Add(MakeAttribLabel(ma));
        if ( textBox.IsReadOnly )
        {
            panel.Add(MakeAttribLabel(pi.GetCustomAttribute<LevelAttribute>()));
        }
        else
        {
            var dynAttr = pi.GetCustomAttribute<DynamicRangeAttribute>();
            if (dynAttr != null)
            {
                // Only editable properties with DynamicRange recompute their limits, and they do
                // so each time the box gets focus.
                textBox.GotFocus += OnFocusChangeRange;
            }
        }
        mContent.Add(panel);
    }
    /// <summary>
    /// Queries Get{Property}Range again and rescales it, so the numeric edit and its validation
    /// rule follow ranges that depend on other settings. It does nothing for a plain text box or
    /// when no range method exists.
    /// </summary>
    void OnFocusChangeRange (object sender, RoutedEventArgs e)
    {
        if (sender is RNumericEdit edit && edit.Tag is ValueTuple<object, PropertyInfo, ValidationRule> tag)
        {
            (object o, PropertyInfo pi, ValidationRule? thisRule) = tag;
            MethodInfo? mi = GetRangeMethod(o, pi);
            if ( mi != null)
            {
                var range = (mi.Invoke(o, null) as Tuple<double, double>)!;
                var scale = UI.GetScale(GetMeasure(o, pi)?.Value ?? EMeasure.None);
                (double min, double max) = (range.Item1 * scale, range.Item2 * scale);
                edit.Min = min;
                edit.Max = max;
                if ( thisRule is DoubleValidation dblValidation)
                {
                    dblValidation.Min = min;
                    dblValidation.Max = max;
                }
                if ( thisRule is IntValidation intValidation )
                {
                    intValidation.Min = (int)min;
                    intValidation.Max = (int)max;
                }
            }
        }
    }
#pragma warning disable CA1862    
    static MethodInfo? GetRangeMethod(object o, PropertyInfo pi) 
        => o.GetType().GetMethod("Get" + pi.Name + "Range");
#pragma warning restore CA1862    
    /// <summary>
    /// The property's Measure attribute is the default; a GetMeasure(string) method on the object
    /// may replace it per property name, and a null result keeps the attribute.
    /// </summary>
    static MeasureAttribute? GetMeasure (object o, PropertyInfo pi)
    {
        var method = o.GetType().GetMethod("GetMeasure");
        MeasureAttribute? retVal = pi.GetCustomAttribute<MeasureAttribute>();
        if ( method != null )
        {
            var other = (method.Invoke(o, new object[] { pi.Name }) as MeasureAttribute);
            if (other != null) retVal = other;
        }
        return retVal;
    }
    /// <summary>
    /// Validation.ErrorEvent fires both when an error is added and when it is removed. The earlier
    /// label named ErrLbl is replaced each time, so the panel holds at most one, and it is blank
    /// once the error clears.
    /// </summary>
    void OnValidationError(object? sender, RoutedEventArgs e)
    {
        TextBox text = (sender as TextBox)!;
        StackPanel parent = (text.Parent as StackPanel)!;
        Label? old = parent.Children.OfType<Label>().Where(a => a.Name == "ErrLbl").FirstOrDefault();
        if (old != null) parent.Children.Remove(old);
        Label lbl = new Label()
        {
            Name = "ErrLbl",
            Height = 35,
            Margin = Geo.Thk(2),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Brushes.Red,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        if (!Validation.GetHasError(text))
        {
            lbl.Content = string.Empty;
        }
        else
        {
            lbl.Content = Validation.GetErrors(text)
                .First()
                .ErrorContent.ToString();
        }
        parent.Add(lbl);
    }
    /// <summary>
    /// With no attribute this returns a blank spacer; a Measure gives its unit legend, and a Level
    /// gives the required level as a number drawn over a 25-by-25 circle.
    /// </summary>
    static FrameworkElement MakeAttribLabel (Attribute? attr)
    {
        if (attr == null)
        {
            return new TextBlock()
            { 
                Text = " ", 
                Margin = Geo.Thk(2), 
                VerticalAlignment = VerticalAlignment.Center, 
            };
        }
        TextBlock unitLabel = new()
        {
            Margin = Geo.Thk(2),
            FontSize = 19,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = RBrushes.UnitLabel
        };
        if (attr is MeasureAttribute ma)
        {
            unitLabel.Text = UI.GetUnitLegend(ma);
            return unitLabel;
        }
        if (attr is LevelAttribute la)
        {
            unitLabel.Text = la.Level.ToString();
            unitLabel.TextAlignment = TextAlignment.Center;
            unitLabel.Width = unitLabel.Height = 30;
            unitLabel.Margin = Geo.Thk(2, 7, 2, 2);
            var grid = new Grid();
            grid.Children.Add(new Ellipse() { Width = 25, Height = 25, Fill = RBrushes.LEDPanelBgrd, Stroke = RBrushes.Separator });
            grid.Children.Add(unitLabel);
            return grid;
        }
        return null;
    }
    static void SetValue (object s, PropertyInfo pi, object value) => pi.SetValue(s, value);
    /// <summary>
    /// RadioButtons sharing a parent panel uncheck each other, so Checked fires only for the newly
    /// selected tab, which then rebuilds the content from its Tag.
    /// </summary>
    void OnTabControlSelectionChanged (object sender, RoutedEventArgs e)
    {
        RadioButton rb = (sender as RadioButton)!;
        object? rbTag = rb.Tag;
        if (rbTag == null) return;
        Refresh(rbTag);
    }
    /// <summary>
    /// Rebuilds the content for one object. Properties come in GetPropertiesByOrder order, and an
    /// optional Filter(string) method on the object decides, by name, which properties and commands
    /// appear. A group header is dropped when no property after it produced a control. For example,
    /// with headers A (a1 shown), B (all filtered) and C (c1 shown), reaching C removes B, while A
    /// and C stay.
    /// </summary>
    internal void Refresh (object o)
    {
        mTabIndex = 1;
        mCmds.Children.Clear();
        mContent.Children.Clear();
        MethodInfo? filter = o.GetType().GetMethod ("Filter");
        PropertyInfo[] pis = o.GetType().GetPropertiesByOrder().ToArray();
        bool any = false;
        Border? lastHeader = null;
        for (int i = 0; i < pis.Length; i++)
        {
            PropertyInfo pi = pis[i];
            // The header is created before the Skip and Filter checks, because it belongs to the
            // group and not to this property alone.
            var tb1 = MakeGroupHeader(pi);
            if (tb1 != null)
            {
                if (!any)
                {
                    mContent.Children.Remove(lastHeader);
                }
                lastHeader = tb1;
                any = false;
            }
            if (pi.GetCustomAttribute<SkipAttribute>() != null) continue;
            if (filter == null || (bool)filter.Invoke(o, new object[] { pi.Name }))
            {
                any = true;
                MakeControl(o, pi, Translate(pi.Name));
                continue;
            }
        }
        // A trailing group that ends with no visible property loses its header here, since no
        // later header will prune it.
        if (!any && lastHeader != null)
        {
            mContent.Children.Remove(lastHeader);
        }
        // Commands are public void methods with no parameters marked RACmd. Unlike properties,
        // those above the user level are hidden rather than disabled.
        var cmds = o.GetType().GetMethods()
            .Where(a => a.GetCustomAttribute<RACmdAttribute>() != null && a.ReturnType == typeof(void) && a.GetParameters().Length == 0)
            .ToList();
        for (int i = 0;  i < cmds.Count; i++)
        {
            MethodInfo? mi = cmds[i];
            if (filter == null || (bool)filter.Invoke(o, new object[] { mi.Name }) )
            {
                var la = mi.GetCustomAttribute<LevelAttribute>();
                if (la != null && la.Level > UserLevel) continue;
                if (mi.GetCustomAttribute<SkipAttribute>() != null) continue;
                MakeCmdButton(o, mi, Translate(mi.Name));
            }
        }
    }
    /// <summary>
    /// Recursively adds a tab for the object and for every non-null property value whose type name
    /// is not in sTypes. Nested tabs take their caption from the property through XLTranslate, and
    /// null values add nothing.
    /// </summary>
    void AddTabItem (object? a, string name, RadioButton? parent, bool iAdd = false)
    {
        if (a == null) return;
        if (iAdd)
        {
            var pi = a.GetType().GetProperty("Name", BindingFlags.Instance | BindingFlags.Public);
            if (pi != null) name = pi.GetValue(a) as string;
        }
        RadioButton curr = new RadioButton()
        {
            Content = name,
            Tag = a,
            Style = GetStyle("MainRBtnStyle")
        };
        curr.Checked += OnTabControlSelectionChanged;
        
        // Reads as (parent != null && name != "") || iAdd: the root of a non-list object, with no
        // parent and iAdd false, is not shown as a tab, though its children still are.
        if (parent != null && name != "" || iAdd ) mPanel.Children.Add(curr);
        Type type = a.GetType();
       
        foreach (PropertyInfo? pi in type.GetPropertiesByOrder())
        {
            if ( sTypes.IndexOf(pi.PropertyType.Name) >= 0) continue;
            AddTabItem(pi.GetValue(a, null), pi.XLTranslate(), curr);
        }
    }
    /// <summary>
    /// A missing key makes FindResource throw; a resource that is not a Style is cached as null.
    /// </summary>
    Style? GetStyle(string resName)
    {
        if (mStyles.TryGetValue(resName, out var style)) return style;
        return (mStyles[resName] = Application.Current.FindResource(resName) as Style)!;
    }
    int mTabIndex = 1;
}
