/*
 * Command-line front end that checks a licence feature, turns the command-line options into
 * settings on a CustomApplicationCreator, and returns the integer code from its Run method as the
 * process exit code. A static constructor first reads three directory values from the
 * local-machine registry. It also hooks assembly resolution, so dependency assemblies the
 * runtime's default probing cannot find are loaded from those folders. Main reads the arguments
 * left to right, and each value option consumes the argument after it. Help and EULA options print
 * and exit at once. Any parse error ends the run with its own return code before Run is called.
 */
using Seldelio.ZENDAVIK.DeveloperTools.Base;
using Seldelio.ZENDAVIK.Tools.Licensing;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;

namespace Seldelio.ZENDAVIK.DeveloperTools.CustomApplicationCreator
{
    class Program
    {
        #region Settings
        /// <summary>
        /// Searched in list order by ResolveDependency. An entry may be null when its registry
        /// value is missing, and such entries are skipped there.
        /// </summary>
        static List<string> assemblyLookupDirectories;
        /// <summary>
        /// Created in Main only when at least one argument is given. Each parsed option writes
        /// straight into its WorkingProperties, which Run then uses.
        /// </summary>
        static CustomApplicationCreator cac;
        #endregion

        #region Constructor
        static Program()
        {
            // A missing registry value leaves the first two entries null. The third is built by
            // interpolation, so it is never null; with DevToolsRoot absent it becomes just "\bin".
            assemblyLookupDirectories = new List<string>
            {
                LookupRegValueData("DriverBinDir") as string,
                LookupRegValueData("CommonBinDir") as string,
                $"{LookupRegValueData("DevToolsRoot") as string}\\bin"
            };
            // The handler is registered here, ahead of Main's body. It runs only when the
            // runtime's own probing fails to find an assembly.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ResolveDependency);
        }
        #endregion

        #region Execution
        /// <summary>
        /// Main entry point of the Custom Application Creator.
        /// </summary>
        /// <param name="args">Command-line arguments.</param>
        /// <returns>A <see langword="integer"/> representing the success or failure of the command, determined by the <see cref="CustomApplicationCreator.ProgramReturnCodes"/> value returned.</returns>
        static int Main(string[] args)
        {
            #region Verify licence
            LicenceProvider licProv = new LicenceProvider();
            licProv.LoadLicense();
            // The tool goes on only when the BasicFunctionality check returns exactly the Free
            // privilege level. Any other level ends with NoToolLicence.
            if (licProv.CheckFeature(LicenceProvider.Features.BasicFunctionality) == CommonLicense.Feature.PrivilegeLevel.Free)
            {
                // With no arguments at all, help is shown and the run counts as a success, rather
                // than calling Run with default settings.
                if (args != null && args.Length == 0)
                {
                    ShowHelp();
                    return (int)CustomApplicationCreator.ProgramReturnCodes.Success;
                }
                cac = new CustomApplicationCreator();
                // If an option is repeated, the later value overwrites the earlier one. A -h or -e
                // stops processing where it stands, so options before it are parsed but unused. An
                // unknown argument placed before it still ends the run with an error first.
                for (int i = 0; i < args.Length; i++)
                {
                    // Number of arguments after the current one, used to tell whether a value
                    // follows. Example: for "-in a.txt -type", at i = 2 this is 3 - (2 + 1) = 0,
                    // so -type reports a missing value.
                    int remainingArguments = args.Length - (i + 1);

                    switch (args[i])
                    {
                        #region Standard commands
                        case "-h":
                        case "--help":
                            ShowHelp();
                            return (int)CustomApplicationCreator.ProgramReturnCodes.Success;
                        case "-e":
                        case "--eula":
                            PrintEULA();
                            return (int)CustomApplicationCreator.ProgramReturnCodes.Success;
                        #endregion

                        // Value options advance i with ++i, so the consumed value is not read
                        // again as an option on the next pass.
                        case "-in":
                            if (remainingArguments >= 1)
                                cac.WorkingProperties.InputFile = args[++i];
                            else
                            {
                                Console.WriteLine("-in specified, but the value was missing.");
                                return (int)CustomApplicationCreator.ProgramReturnCodes.BadArgumentFormat;
                            }
                            break;
                        case "-out":
                            if (remainingArguments >= 1)
                                cac.WorkingProperties.OutputFile = args[++i];
                            else
                            {
                                Console.WriteLine("-out specified, but the value was missing.");
                                return (int)CustomApplicationCreator.ProgramReturnCodes.BadArgumentFormat;
                            }
                            break;
                        case "-cert":
                            if (remainingArguments >= 1)
                                cac.WorkingProperties.CertificatePath = args[++i];
                            else
                            {
                                Console.WriteLine("-cert specified, but the value was missing.");
                                return (int)CustomApplicationCreator.ProgramReturnCodes.BadArgumentFormat;
                            }
                            break;
                        case "-certpw":
                            if (remainingArguments >= 1)
                                cac.WorkingProperties.CertificatePassword = args[++i];
                            else
                            {
                                Console.WriteLine("-certpw specified, but the value was missing.");
                                return (int)CustomApplicationCreator.ProgramReturnCodes.BadArgumentFormat;
                            }
                            break;
                        case "-name":
                            if (remainingArguments >= 1)
                                cac.WorkingProperties.Name = args[++i];
                            else
                            {
                                Console.WriteLine("-name specified, but the value was missing.");
                                return (int)CustomApplicationCreator.ProgramReturnCodes.BadArgumentFormat;
                            }
                            break;
                        case "-desc":
                            if (remainingArguments >= 1)
                                cac.WorkingProperties.Description = args[++i];
                            else
                            {
                                Console.WriteLine("-desc specified, but the value was missing.");
                                return (int)CustomApplicationCreator.ProgramReturnCodes.BadArgumentFormat;
                            }
                            break;
                        case "-type":
                            // The && short-circuits, so i is advanced only when a value exists.
                            // TryParse writes straight into a field of WorkingProperties, and a
                            // non-numeric value such as "x" returns BadArgumentFormat. The four
                            // version options below follow the same pattern.
                            if (remainingArguments >= 1 && int.TryParse(args[++i], out cac.WorkingProperties.RawType))
                            { }
                            else
                            {
                                Console.WriteLine("-type specified, but the value was missing or malformed.");
                                return (int)CustomApplicationCreator.ProgramReturnCodes.BadArgumentFormat;
                            }
                            break;
                        case "-vermajor":
                            if (remainingArguments >= 1 && int.TryParse(args[++i], out cac.WorkingProperties.VersionMajor))
                            { }
                            else
                            {
                                Console.WriteLine("-vermajor specified, but the value was missing or malformed.");
                                return (int)CustomApplicationCreator.ProgramReturnCodes.BadArgumentFormat;
                            }
                            break;
                        case "-verminor":
                            if (remainingArguments >= 1 && int.TryParse(args[++i], out cac.WorkingProperties.VersionMinor))
                            { }
                            else
                            {
                                Console.WriteLine("-verminor specified, but the value was missing or malformed.");
                                return (int)CustomApplicationCreator.ProgramReturnCodes.BadArgumentFormat;
                            }
                            break;
                        case "-verbuild":
                            if (remainingArguments >= 1 && int.TryParse(args[++i], out cac.WorkingProperties.VersionBuild))
                            { }
                            else
                            {
                                Console.WriteLine("-verbuild specified, but the value was missing or malformed.");
                                return (int)CustomApplicationCreator.ProgramReturnCodes.BadArgumentFormat;
                            }
                            break;
                        case "-verissue":
                            if (remainingArguments >= 1 && int.TryParse(args[++i], out cac.WorkingProperties.VersionIssue))
                            { }
                            else
                            {
                                Console.WriteLine("-verissue specified, but the value was missing or malformed.");
                                return (int)CustomApplicationCreator.ProgramReturnCodes.BadArgumentFormat;
                            }
                            break;
                        default:
                            Console.WriteLine("Unknown argument {0} specified. The program cannot continue.", args[i]);
                            return (int)CustomApplicationCreator.ProgramReturnCodes.UnknownInputArgument;
                    }
                }
                // Reached only when every argument was recognised; the enum result of Run becomes
                // the exit code.
                return (int)cac.Run();
            }
            else
            {
                Console.WriteLine("You do not have a licence to use this tool.");
                return (int)CustomApplicationCreator.ProgramReturnCodes.NoToolLicence;
            }
            #endregion
        }
        #endregion

        #region Command-line output
        /// <summary>
        /// Prints the help.
        /// </summary>
        static void ShowHelp()
        {
            PrintHeader();
            // FriendlyName comes from the running application domain, so the usage line shows the
            // name the process was started under rather than a fixed string.
            Console.WriteLine("Usage: {0} [OPTION]...\n", AppDomain.CurrentDomain.FriendlyName);
            Console.WriteLine("\t-h, --help\t\tPrints this help information.");
            Console.WriteLine("\t-e, --eula\t\tPrints the End User License Agreement (EULA).");
            Console.WriteLine("\t-in [VALUE]\t\tSets the input file to use.");
            Console.WriteLine("\t-out [VALUE]\t\tSets the output file to use.");
            Console.WriteLine("\t-cert [VALUE]\t\tSets the path to the signing certificate.");
            Console.WriteLine("\t-certpw [VALUE]\t\tSets the signing certificate password.");
            Console.WriteLine("\t-name [VALUE]\t\tSets the application name.");
            Console.WriteLine("\t-desc [VALUE]\t\tSets the application description.");
            Console.WriteLine("\t-type [VALUE]\t\tSets the application type. Should be 1 for\n\t\t\t\tcustom applications, or 2 for programming\n\t\t\t\tplugins.");
            Console.WriteLine("\t-vermajor [VALUE]\tSets the appliction major version.");
            Console.WriteLine("\t-verminor [VALUE]\tSets the appliction minor version.");
            Console.WriteLine("\t-verbuild [VALUE]\tSets the appliction build version.");
            Console.WriteLine("\t-verissue [VALUE]\tSets the appliction issue version.");
            Console.WriteLine("\n\nThe following return codes are used:\n");
            // Codes come from the shared lookup, each printed as its numeric value beside its
            // description. This keeps the help text in step with the codes Main returns.
            foreach (KeyValuePair<CustomApplicationCreator.ProgramReturnCodes, string> kvp in CustomApplicationCreator.ReturnCodeLookup)
                Console.WriteLine("  {0}\t\t{1}", ((int)kvp.Key).ToString(), kvp.Value);
        }
        
        /// <summary>
        /// Prints the header text.
        /// </summary>
        static void PrintHeader()
        {
            Console.Write("********************************************************************************\n");
            Console.Write("*                                                                              *\n");
            Console.Write("*                         Custom Application Creator                           *\n");
            Console.Write("*                                                                              *\n");
            Console.Write("********************************************************************************\n");
            // The version shown is read from the running assembly's metadata at run time.
            Console.Write("10516C4, version {0}. Copyright Seldelio Fennotor Corporation 2018.\n\n", Assembly.GetExecutingAssembly().GetName().Version);
        }

        /// <summary>
        /// Prints the EULA.
        /// </summary>
        static void PrintEULA()
        {
            PrintHeader();
            Console.WriteLine(" - - - - End User License Agreement - - - - ");
            Console.Write("\n");
            // The agreement text is an embedded manifest resource looked up by this exact name. If
            // the name does not match, GetManifestResourceStream returns null and constructing the
            // StreamReader throws.
            using (Stream eulaStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Seldelio.ZENDAVIK.DeveloperTools.CustomApplicationCreator.Resources.eula.txt"))
                using (StreamReader eulaReader = new StreamReader(eulaStream))
                {
                    Console.WriteLine(eulaReader.ReadToEnd());
                    // Blocks until a key is pressed, and only then does Main return Success.
                    Console.ReadKey();
                }
        }
        #endregion
        
        #region Utility methods
        /// <summary>
        /// Retrieves the data of a given registry value.
        /// </summary>
        /// <param name="value">Value to retrieve.</param>
        /// <returns>An <see cref="object"/> containing the data of the value.</returns>
        static object LookupRegValueData(string value)
        {
            // Stays null when the value, the key or the registry view cannot be read. Callers
            // treat null as absent.
            object regValue = null;
            try
            {
                // The view is chosen by operating-system bitness, not process bitness. On a 64-bit
                // system, even a 32-bit process therefore reads the 64-bit hive rather than the
                // redirected 32-bit one.
                if (Environment.Is64BitOperatingSystem)
                    using (var view = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                    using (var key = view.OpenSubKey("SOFTWARE\\Seldelio\\ECD\\BRIROTIX", false))
                        regValue = key.GetValue(value);
                else
                   using (var view = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32))
                        using (var key = view.OpenSubKey("SOFTWARE\\Seldelio\\ECD\\BRIROTIX", false))
                            regValue = key.GetValue(value);
            }
            catch
            { }
            // When OpenSubKey finds no key it returns null, and the GetValue call then throws. The
            // empty catch turns that, and any access error, into a null result.
            return regValue;
        }

        /// <summary>
        /// Event raised when we need to lookup assemblies not in the current directory.
        /// </summary>
        /// <param name="sender"><see cref="AppDomain"/> raising the event.</param>
        /// <param name="e">Arguments.</param>
        /// <returns>The <see cref="Assembly"/> that's been found to resolve the dependency.</returns>
        static Assembly ResolveDependency(object sender, ResolveEventArgs e)
        {
            Assembly output = null;
            string friendlyName = new AssemblyName(e.Name).Name;
            // Requests for satellite resource assemblies are not searched for here, so they return
            // null from this handler.
            if (!friendlyName.EndsWith(".resources"))
            {
                foreach (string lookupDirectory in assemblyLookupDirectories)
                {
                    if (string.IsNullOrEmpty(lookupDirectory))
                        continue;
                    // The file name is the simple name plus ".dll", so only DLL files directly
                    // inside each directory are found; subfolders are not searched.
                    string pathname = Path.Combine(lookupDirectory, friendlyName + ".dll");
                    if (File.Exists(pathname))
                    {
                        // The first directory holding the file wins, so list order sets
                        // precedence. LoadFrom loads the assembly from that exact path.
                        output = Assembly.LoadFrom(pathname);
                        break;
                    }
                }
            }
            // Null tells the runtime that this handler could not resolve the request. The load
            // then fails as usual unless another handler resolves it.
            return output;
        }
        #endregion
    }
}
