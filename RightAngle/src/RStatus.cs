/*
 * Builds a scrollable panel with one collapsible section per I/O status group, each showing a view
 * bound to that group's shared status object. Polling runs only while the control is loaded:
 * loading starts IOStatus and subscribes to its updates, unloading stops it, and each update
 * redraws every view on the UI thread.
 */
using System.Windows.Controls;
using static RightAngle.EIOStatus;

namespace RightAngle;

internal class RStatus : RControl
{
    private readonly RStatusView[] mViews;

    public RStatus(double width, double height)
    {
        // Main DockPanel
        var mainPanel = new DockPanel { LastChildFill = false };
        var mainScroll = UI.MakeScrollViewer(mainPanel, PanningMode.Both)
            .SetWidth(width)
            .SetHeight(height);
        Content = mainScroll;
        Width = width;
        Height = height;

        var views = new List<RStatusView>();

        // Axis view
        foreach (var info in Enum.GetValues<EIOStatus>())
        {
            // Brake doesn't have anything. Not Used fields are all zero
            if (info is Brake or Punch or EIOStatus.Crowning) continue;

            // Groups are matched to types named RightAngle.<group>Status, ignoring case. A group
            // with no such type, or whose type has no public static It returning IStatusInfo, gets
            // no section.
            var type = System.Reflection.Assembly.GetExecutingAssembly().GetType($"RightAngle.{info}Status", false, true);
            if (type is null) continue;

            var instance = type.GetProperty("It", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
            if (instance is null) continue;

            if (instance.GetValue(null) is not IStatusInfo obj) continue;

            var expander = new Expander
            {
                Header = info.X()
            };
            expander.SetDock(Dock.Top);

            var view = new RStatusView(obj);
            views.Add(view);
            expander.Content = UI.MakeScrollViewer(view, PanningMode.None);
            mainPanel.Children.Add(expander);

        }

        mViews = views.ToArray();

        Loaded += (_, _) =>
        {
            IOStatus.Start();
            IOStatus.Updated += OnIOValuesUpdated;
        };

        Unloaded += (_, _) =>
        {
            IOStatus.Stop();
            IOStatus.Updated -= OnIOValuesUpdated;
        };
    }

    private void OnIOValuesUpdated()
    {
        mViews.ForEach(a =>
        {
            // Updated is raised on the timer thread, so each redraw is sent synchronously to the
            // UI dispatcher.
            Dispatcher.Invoke(a.InvalidateVisual);
        });
    }
}
