/*
 * Holds a LogEvents switch, on by default, and a Log method that takes text.
 */
using System;

namespace WebSocketsServer
{
    public class Logger
    {
        public bool LogEvents
        {
            get;
            set;
        }

        public Logger()
        {
            // By default LOG Events
            LogEvents = true;
        }

        public void Log(String Text)
        {
        }
    }
}
