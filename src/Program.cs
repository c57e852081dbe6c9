/*
 * Starts the WebSocket server on local port 8080, then pumps messages on this STA thread without a
 * main window, so it keeps serving until exit.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace ValvoRix
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            new WebSocketServer().Start("http://localhost:8080/");
            Application.Run();
        }
    }
}
