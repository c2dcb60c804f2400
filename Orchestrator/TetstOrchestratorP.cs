/*
 * Prints the current local time to the console, in 12-hour form with milliseconds.
 */
using System;

namespace Service.Orchestrator
{
    public class TetstOrchestratorP 
    {
        public void EscribirVentana()
        {
            Console.WriteLine(DateTime.Now.ToString("MM/dd/yyyy hh:mm:ss.fff"));
        }
    }
}
