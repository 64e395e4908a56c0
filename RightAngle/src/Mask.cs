/*
 * Keeps a static stack of semi-transparent windows owned by the main window. Display(true)
 * creates, shows and pushes one mask. Display(false) pops entries, discarding any that are no
 * longer loaded, then reactivates the owner and closes the first loaded one. Mouse presses on a
 * mask go to MouseManager before normal handling.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;



namespace RightAngle {
   internal class Mask: Window {
      public static void Display(bool iShow) {
         if (iShow) {
            var win = new Mask() { Owner = RA.MainWin };
            win.Show();
            sMasks.Push(win);
         } else {
            if (sMasks.Count > 0) {
               Window? win = sMasks.Pop();
               // Unloaded windows are dropped from the stack so that a stale entry never uses up a
               // hide request. If no loaded window remains, nothing is closed.
               while (!win.IsLoaded) {
                  if (sMasks.Count == 0) {
                     return;
                  }
                  win = sMasks.Pop();
               }
               win.Owner.Activate();
               win.Close();
            }
         }
      }


      public static Window? Peek() {
         if (sMasks == null!) {
            return null;
         }
         if (sMasks.Count >= 1) {
            return sMasks.Peek();
         }
         return null;
      }


      public static Window Pop() {
         return sMasks.Pop();
      }


      protected override void OnMouseDown(MouseButtonEventArgs e) {
         MouseManager.InvokeMouseDown(this, e);
         base.OnMouseDown(e);
      }


      private Mask() {
         (this).InitRAWindow();
         ShowInTaskbar = false;
         AllowsTransparency = true;
         Opacity = 0.75;
      }


      private static readonly Stack<Window> sMasks = new Stack<Window>();
   }
}
