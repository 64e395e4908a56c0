/*
 * Tracks navigation states on a static stack whose top is the current state. IsInHomePage checks
 * the top without failing on an empty stack.
 */
using System.Collections.Generic;
using System.Linq;
using Petrel;

namespace RightAngle
{
    class StateManager
    {
        public static bool IsInHomePage => sStack.Any() && sStack.Peek() == EAppState.HomePage;


        static readonly Stack<EAppState> sStack = new Stack<EAppState>();

        public static void Push(EAppState state)
        {
            sStack.Push(state);
        }

        /// <summary>
        /// Pop and Peek throw InvalidOperationException when the stack is empty.
        /// </summary>
        public static EAppState Pop()
        {
            return sStack.Pop();
        }

        public static EAppState Peek()
        {
            return sStack.Peek();
        }
    }
}
