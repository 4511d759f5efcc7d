using System;

namespace Teldatia.RInterface.Engine
{
    /// <summary>
    /// Text that R writes to its console, carried by <see cref="REngine.WriteMessage"/>.
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
        public string Message { get; set; }
    }

    /// <summary>
    /// A line that R reads from its console, asked for by <see cref="REngine.AskForInput"/>:
    /// the handler sets <see cref="UserReply"/>, or leaves it null at the end of input.
    /// </summary>
    public class AskUserEventArgs : EventArgs
    {
        public string Prompt { get; set; }
        /// <summary>
        /// Null tells R that input has ended: OnReadConsole then hands R an empty line and returns
        /// 0.
        /// </summary>
        public string UserReply { get; set; }
    }
}
