/*
 * Pairs a diagnostic setting group with the window it opens: a run-page flag, plus a command that
 * shows a StatusViewer on top of EditSettings.It. The viewer shows a title, an RStatus panel
 * filling most of the screen, and a button bar whose only active command, Done, closes it. The
 * constructor subscribes Action to the button bar and OnClosed unsubscribes it.
 */
using System.Windows;
using Petrel;

namespace RightAngle
{
   public class DiagnosticSetting
   {
      bool mShowInRunPage;

      [GroupSettings(458)]
      [Level(3)]
      public bool ShowInRunPage
      {
         get => mShowInRunPage; set => mShowInRunPage = value;
      }

      [RACmd]
      [Level(3)]
      public static void ShowIO()
      {
         new StatusViewer(EditSettings.It).Show();
      }
   }

   class StatusViewer : RDialog
   {
      public StatusViewer(RDialog parent) : base(parent)
      {
         ButtonBar = true;
         mButtonBar.Splits = new int[1] { 0 };
         mButtonBar.Top = 60;
         mButtonBar.AvailableHeight = UILib.ScreenSize.Item2 - mButtonBar.Top;
         // There are three slots; the first two are None, so Done in the third is the only button
         // that does anything.
         mButtonBar.Cmds = new ECmd[] { ECmd.None, ECmd.None, ECmd.Done };
         mButtonBar.IsSeparatorReq = false;
         mButtonBar.PWatch(Action);

         RLabel title = GetTitle();
         Children.Add(title);

         // The panel is 84 narrower than the screen and as tall as the screen minus the title. It
         // is placed 5 from the left and 5 below the title.
         var status = new RStatus(UILib.ScreenSize.Item1 - 84, UILib.ScreenSize.Item2 - title.Height);
         Children.Add(status);
         status.SetLeft(5).SetTop(title.Height + 5);
         
         Name = ERNames.StatusViewer.ToString();
      }

      protected override void OnClosed(System.EventArgs e)
      {
         base.OnClosed(e);
         // Unsubscribing here stops the button bar from calling Action on a dialog that is already
         // closed.
         mButtonBar.PUnwatch(Action);
      }

      void Action(object o, ERAProp prop)
      {
         if (mButtonBar.ClickedCmd == ECmd.Done)
            Close();
      }

      static RLabel GetTitle()
      {
         string text = 457.X();
         var title = new RLabel(text, double.NaN, double.NaN, UILib.BigFont, 25);
         title.Margin = Geo.Thk(10, 10, 0, 0);
         return title;
      }
   }
}
