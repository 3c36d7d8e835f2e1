// Stand-in for the Microsoft Store custom-event logger (an analytics service): it records each event
// in memory and prints it, so that a run or a test can read what was logged.
namespace IXVEVO.Omen.Stubs
{
    using System;
    using System.Collections.Concurrent;

    public static class StoreCustomEventLogger
    {
        public static ConcurrentQueue<string> Events { get; } = new ConcurrentQueue<string>();

        public static void Log(string eventName)
        {
            Events.Enqueue(eventName);
            Console.WriteLine("[store event] " + eventName);
        }
    }
}
