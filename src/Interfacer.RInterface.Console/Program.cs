/*
 * Creates an R engine, routes its output and input prompts to the console, then starts it; any
 * exception only prints its message.
 */
using System;
using Teldatia.RInterface.Engine;

namespace Teldatia.RNet.xConsole {
    class Program {
        private static REngine engine;

        static void Main(string[] args) {

            System.Console.WriteLine("Interfacing R with .NET");
            System.Console.WriteLine("Using R engine in interactive mode demo");
            System.Console.WriteLine("2009 Sample Author for Sample Company");
            System.Console.WriteLine("Starting engine...");

            try {
              engine = REngine.Create( true);
              // Both handlers are attached before Start, so output and prompts raised while the
              // engine runs reach the console.
              engine.WriteMessage += new EventHandler<MessageEventArgs>(engine_WriteMessage);
              engine.AskForInput += new EventHandler<AskUserEventArgs>(engine_AskForInput);
              engine.Start();
            } catch( Exception e ) {
              System.Console.WriteLine( e.Message );
            }
        }

        private static void engine_AskForInput(object sender, AskUserEventArgs e) {
          System.Console.Write(e.Prompt);
          // The typed line becomes the engine's reply; ReadLine gives null once input ends.
          e.UserReply = System.Console.ReadLine();
        }

        private static void engine_WriteMessage(object sender, MessageEventArgs e) {
          System.Console.Write(e.Message);
        }
    }
}
