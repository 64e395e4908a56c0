/*
 * Receives a message given as a severity, a text id and its text.
 */
namespace Petrel
{
    public interface IMsgDisplaySink
    {

        public void Message(int severity, string textid, string text);

    };
}
