/*
 * Set-only properties through which status, environment and job objects are handed in.
 */
namespace Petrel
{
    public interface IWhiteboard
    {
        IMachineStatus MachineStatus { set; }
        IEnvironment Environment { set; }
        IJob Job { set; }
    }
}
