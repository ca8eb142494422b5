// Stand-in for the phone shell: the program's start. Starts the app like the phone, then reads the user's
// commands from standard input, one a line, and prints what the phone shows.
using System;
using System.Linq;
using WindowsPhone;

namespace PhoneHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Shell shell = new Shell();
            shell.Start(!args.Contains("--no-camera"));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (!shell.Run(line))
                {
                    return 0;
                }
                if (Phone.Crash != null)
                {
                    return 1;
                }
            }
            shell.Run("quit");
            return 0;
        }
    }
}
