/*
 * Starts a WebSocket server on localhost port 8088 that serves the WSServices behavior at the root
 * path, then keeps the process alive.
 */
using System;
using System.Windows.Forms;
using WebSocketSharp.Server;

namespace CA_Manager
{
    public static class Program
    {
        public const string Url = "ws://localhost:8088";

        public static WebSocketServer StartServer()
        {
            var server = new WebSocketServer(Url);
            server.AddWebSocketService<WSServices>("/");
            server.Start();
            return server;
        }

        [STAThread]
        public static void Main()
        {
            StartServer();
            Console.WriteLine("Dang lang nghe tai " + Url);
            // Runs a message loop with no main form, so Main returns only when the application is
            // exited.
            Application.Run();
        }
    }
}
