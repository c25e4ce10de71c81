/*
 * Reads the program text named by the first argument, passes it to BrooxAssembler.Run and saves
 * the result to the second path, returning 0 on success.
 */
using System;
using System.IO;

namespace Zendazo.Tools
{
    static class Program
    {
        // BrooxWriter PROGRAM.txt OUT.broox: assembles a program text (see BrooxAssembler) into a .broox image.
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: BrooxWriter PROGRAM.txt OUT.broox");
                // Exit code 2 marks a wrong argument count, apart from 1 for format errors.
                return 2;
            }
            try
            {
                new BrooxAssembler().Run(File.ReadAllText(args[0])).Save(args[1]);
            }
            catch (FormatException e)
            {
                // Only FormatException is caught here; any other exception propagates out of Main.
                Console.Error.WriteLine("{0}: {1}", args[0], e.Message);
                return 1;
            }
            return 0;
        }
    }
}
