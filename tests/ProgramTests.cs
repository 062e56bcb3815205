/*
 * Tests the program's entry point, help and licence text through reflection. The program's own
 * methods are not public, so they are found on the loaded assembly by name. CaptureConsole swaps
 * the process-wide console writer, so each test reads exactly what one call printed.
 */
using System;
using System.IO;
using System.Reflection;
using Seldelio.ZENDAVIK.DeveloperTools.CustomApplicationCreator;
using Xunit;

// The tests redirect the console, which is shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace cabuild.Tests
{
    public class ProgramTests
    {
        static readonly Assembly Cabuild = typeof(CustomApplicationCreator).Assembly;

        /// <summary>
        /// The finally block puts the original writer back even when the action or an assertion
        /// inside it throws. Without it, later tests would write into a dead buffer.
        /// </summary>
        internal static string CaptureConsole(Action action)
        {
            TextWriter original = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(original);
            }
            return output.ToString();
        }

        /// <summary>
        /// ShowHelp and PrintEULA are private static methods of Program, so they are looked up by
        /// name and called with no instance and no arguments.
        /// </summary>
        static void CallProgram(string method)
        {
            Cabuild.GetType("Seldelio.ZENDAVIK.DeveloperTools.CustomApplicationCreator.Program")
                .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, null);
        }

        [Fact]
        public void StartIsRefusedWithoutALicence()
        {
            object code = null;
            // Even "-h" goes through the licence check first, and the stub licence always refuses,
            // so the program ends with code 11 and never shows the help.
            string output = CaptureConsole(() => code = Cabuild.EntryPoint.Invoke(null, new object[] { new[] { "-h" } }));

            Assert.Equal(11, code);
            Assert.Contains("You do not have a licence to use this tool.", output);
        }

        [Fact]
        public void HelpListsEveryOptionAndReturnCode()
        {
            string output = CaptureConsole(() => CallProgram("ShowHelp"));

            // Each option must follow a tab. The trailing space marks options that take a value.
            foreach (string option in new[] { "-h, --help", "-e, --eula", "-in ", "-out ", "-cert ", "-certpw ", "-name ", "-desc ", "-type ", "-vermajor ", "-verminor ", "-verbuild ", "-verissue " })
                Assert.Contains("\t" + option, output);
            // Every return code must appear with its number and the text from ReturnCodeLookup.
            foreach (CustomApplicationCreator.ProgramReturnCodes code in Enum.GetValues(typeof(CustomApplicationCreator.ProgramReturnCodes)))
                Assert.Contains(string.Format("  {0}\t\t{1}", (int)code, CustomApplicationCreator.ReturnCodeLookup[code]), output);
            Assert.Contains("  11\t\t", output);
        }

        [Fact]
        public void EulaPrintsTheAgreement()
        {
            string output = CaptureConsole(() => CallProgram("PrintEULA"));

            // eula.txt is read from the test's output folder, and the whole file must appear in
            // what was printed.
            Assert.Contains(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "eula.txt")), output);
        }
    }
}
