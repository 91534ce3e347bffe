// Stand-in for the phone's screen and touch: the console. Prints what the phone shows and reads what
// a person types (DESIGN 3.7).
using System;

namespace PhoneStandIn
{
    public static class Screen
    {
        static readonly object _lock = new object();

        // One line printed as it happens (page arrivals, messages, task launches, prompts).
        public static void Print(string line)
        {
            lock (_lock) Console.WriteLine(line);
        }

        // A prompt answered by the next input line; null at the end of input.
        public static string Ask(string prompt)
        {
            Print(prompt);
            return Console.ReadLine();
        }

        // Queues work on the UI thread.
        public static void Post(Action action)
        {
            action();
        }
    }
}
