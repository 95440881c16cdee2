// Stand-in for the phone: starts the app with the loggers of a text file and takes typed
// commands, one a line, from a terminal or a pipe.
using System;

namespace Phone
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (var phone = new Phone(Radio.Load(args.Length > 0 ? args[0] : "loggers.txt")))
            {
                phone.Start(() => new EvveTra.App());
                Console.Write(phone.Screen());
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                    if (Console.IsInputRedirected) Console.WriteLine("> " + line);
                    try { Console.Write(phone.Run(line)); }
                    catch (Exception e) { Console.WriteLine("ERROR " + e.Message); }
                }
            }
        }
    }
}
