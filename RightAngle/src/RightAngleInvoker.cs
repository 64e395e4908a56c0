/*
 * Lets another component return the UI to the home screen or start a program file. It checks the
 * current application state first and runs UI work through UILib.UIExec.
 */
using System;
using System.IO;
using Petrel;

namespace RightAngle
{
    [Brick]
    internal class RightAngleInvoker : IRightAngleInvoker
    {
        public bool GoHome()
        {
            try
            {
                var home = RA.MainWin;
                // Closes the current screen before going home. Any state other than these four
                // returns false without navigating.
                switch (StateManager.Peek())
                {
                    case EAppState.RunProgram:
                        UILib.UIExec(() => PgmRunner.It?.Exit());
                        break;
                    case EAppState.Edit3D:
                        UILib.UIExec(Edit3DProg.It.Close);
                        break;
                    case EAppState.EditDirect:
                        UILib.UIExec(DirectPgmEditor.It.Close);
                        break;
                    case EAppState.HomePage:
                        break;
                    default:
                        return false;
                }
                UILib.UIExec(() => home.GoToMode(EMasterMode.Home));
                return true;
            }
            catch (Exception ex)
            {
                PLog.OutL(ELog.Error, ex.Message);
            }
            return false;
        }
        public bool RunProgram(string progName, int option = 0)
        {
            // Appends ".fx" unless the name already ends with it in any case. For example, "Part1"
            // becomes "Part1.fx".
            var file = progName.ToLower().EndsWith(".fx") ? progName : progName + ".fx";
            var x = Path.Combine(RALib.ProgramFolder, file);
            // Starts only from the home page and only when the file exists in the program folder.
            if (StateManager.Peek() != EAppState.HomePage || !File.Exists(x))
                return false;
            UILib.UIExec(() => RA.MainWin.CheckAndRun(x, option, HomePage.ESetupSheet.DontShow));
            return true;
        }
    }
}
