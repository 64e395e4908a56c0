/*
 * Application states that IPgmState.ProgramChanged reports alongside a program name; None is zero.
 */
namespace Petrel
{
    public enum EAppState
    {
        None,
        Edit3D,
        EditDirect,
        SetupSheet,
        MiniSetupSheet,
        RunProgram,
        Correction,
        EditCycle,
        FolderOrganizer,
        PromptBox,
        SmallDlg,
        FileOpen,
        HomePage
    }
}
