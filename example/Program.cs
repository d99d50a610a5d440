/*
 * Reads the single file named on the command line, converts it with Generator.Generate under fixed
 * options, and prints the status, the message and the HTML, in that order. The exit code tells
 * failure apart from a usage error.
 */
using System;
using System.IO;

using BraroRen.TypograFix.Common;
using BraroRen.TypograFixImpl;

namespace BraroRen.TypograFixExample
{
    // converts the text file named on the command line and prints the HTML
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Any other argument count prints usage to stderr and exits with 2, which keeps it
            // apart from the conversion failure code 1.
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- FILE");
                return 2;
            }

            var options = new ConversionOptions
            {
                WikiHeadings = true,
                GenerateToc = true,
                TocLabel = "Contents",
                ReferenceStyle = ReferenceStyle.Sup,
                RefLabel = "References",
                BackquoteToCode = true
            };

            ConversionStatus status;
            string message;
            // Per the IGenerator signature, 5000 is the timeout in milliseconds and true asks for
            // references.
            var html = new Generator().Generate(File.ReadAllText(args[0]), options, 5000, true, out status, out message);

            Console.WriteLine(status);
            Console.WriteLine(message);
            Console.WriteLine(html);
            // HTMLInvalid still exits with 0; only Failed gives 1.
            return status == ConversionStatus.Failed ? 1 : 0;
        }
    }
}
