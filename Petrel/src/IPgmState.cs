/*
 * Callbacks for program events: bend changes, start, stop, completion and switching programs. Each
 * quantity parameter defaults to -1 when the caller passes none.
 */
namespace Petrel
{
    public interface IPgmState
    {
        void BendChanged(string pgmName, int bendNo);
        void ProgramStarted(string pgmName, int bendNo, int quantity = -1);
        void ProgramStopped(string pgmName, int bendNo, int quantity = -1);
        void ProgramCompleted(string pgmName, int quantity = -1);
        void ProgramChanged(string pgmName, EAppState appState);
    }
}
