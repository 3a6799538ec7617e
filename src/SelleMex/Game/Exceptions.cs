/*
 * Defines two game exceptions: GameExceptions derives from System.Exception and GameRuleException
 * derives from it, so catching GameExceptions also catches rule errors. Each class offers the
 * usual empty, message and message-plus-inner constructors, which pass their arguments to the
 * base.
 */
using System;

namespace SelleMex.Game
{
    /// <summary>
    /// Game related base class for exceptions.
    /// </summary>
    public class GameExceptions : Exception
    {
        public GameExceptions()
        {
        }

        public GameExceptions(string message)
            : base(message)
        {
        }

        public GameExceptions(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    /// <summary>
    /// Game rule exceptions.
    /// </summary>
    public class GameRuleException : GameExceptions
    {
        public GameRuleException()
        {
        }

        public GameRuleException(string message)
            : base(message)
        {
        }

        public GameRuleException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
