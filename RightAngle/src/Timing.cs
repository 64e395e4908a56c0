/*
 * Holds one shared integer constant, HeartBeatLoop, fixed at 200.
 */
namespace RightAngle
{
    static class Timing
    {
        public const int HeartBeatLoop = 200; 
    }
}
