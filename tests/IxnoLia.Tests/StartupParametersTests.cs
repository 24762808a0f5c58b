/*
 * Checks how the update helper's start parameters parse command lines. On Linux, Windows
 * command-line splitting is supplied by a native library built from a C source and bound to the
 * helper's assembly. One test traces the registration program's arguments through the helper's
 * command line and back into a new registration context. Two theories feed single arguments
 * straight into RootAutoUpdateStartParameters to check which values it refuses and which base
 * options it recognises.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Connected.RootAutoUpdate;
using IxnoLia.UI.Source;
using Xunit;

namespace IxnoLia.Tests
{
    /// <summary>
    /// The update helper splits command lines with Windows' CommandLineToArgvW: here the
    /// stand-in stubs/WindowsTools/shell32.c, compiled once and loaded for both DLL names it imports.
    /// </summary>
    public static class WindowsShell
    {
        /// <summary>
        /// Lazy runs the compile and bind only once per test run; SetDllImportResolver throws if it
        /// is set twice for the same assembly.
        /// </summary>
        private static readonly Lazy<bool> Loaded = new Lazy<bool>(() =>
        {
            // A fresh temp folder each run, so an earlier build of the library is never reused.
            string library = Path.Combine(Repo.TempFolder(), "shell32.so");
            var (exitCode, output) = Repo.Run(new ProcessStartInfo("cc")
            {
                ArgumentList = { "-shared", "-fPIC", "-o", library, Path.Combine(Repo.Root, "stubs", "WindowsTools", "shell32.c") }
            });
            // Repo.Run joins the compiler's stdout and stderr, so a failed build shows its errors
            // in the assertion message.
            Assert.True(exitCode == 0, output);
            IntPtr handle = NativeLibrary.Load(library);
            // Both imported DLL names resolve to the same handle; returning IntPtr.Zero for any
            // other name leaves it to the runtime's default probing.
            NativeLibrary.SetDllImportResolver(typeof(RootAutoUpdateStartParameters).Assembly,
                (name, assembly, path) => name == "shell32.dll" || name == "kernel32.dll" ? handle : IntPtr.Zero);
            return true;
        });

        /// <summary>The arguments a program started with this command line gets (its own name left out).</summary>
        public static List<string> Arguments(string commandLine)
        {
            // Forces the library to load and bind before SplitArgs makes its first native call.
            _ = Loaded.Value;
            List<string> arguments = CommandLineParser.SplitArgs(commandLine);
            // Element 0 is the program name, for example "ConnectedRegistration.exe" on the
            // relaunch line.
            arguments.RemoveAt(0);
            return arguments;
        }
    }

    /// <summary>U1: the update helper's command line, as the registration program hands it over.</summary>
    public class StartupParametersTests
    {
        [Fact]
        public void RegistrationHandsItsArgumentsThroughTheUpdateHelperAndGetsThemBack()
        {
            // The launch target has to exist, since a -launch path to a missing file reads as
            // absent (see RefusedArgumentsReadAsAbsent).
            string registration = Path.Combine(Repo.TempFolder(), "ConnectedRegistration.exe");
            File.WriteAllText(registration, "");
            // The password holds a quote and a trailing backslash, so escaping must survive two
            // rounds of quoting and splitting.
            var registrationContext = new RegistrationApplicationContext(new[] { "-fullname=Ann Lee", "-email=ann@example.com", "-pwd=p\"w\\" });
            registrationContext.RelaunchedAfterUpgrade = true;

            // As ConnectedRegistration's App.UpdateSoftwareIfNecessary starts JalroLio.
            string commandLine = string.Format(@"JalroLio.exe -launch=""{0}"" -launchargs=""{1} "" -softwareversion=""{2}""",
                registration, registrationContext.GetCommandArgumentsAsCallableString(true), "1.2.3.4");
            var parameters = new RootAutoUpdateStartParameters(WindowsShell.Arguments(commandLine));

            Assert.Equal(registration, parameters.Launch);
            Assert.Equal(new Version(1, 2, 3, 4), parameters.SoftwareVersion);
            // As InstallCompletedWindow starts the registration program again.
            var relaunched = new RegistrationApplicationContext(WindowsShell.Arguments("ConnectedRegistration.exe " + parameters.LaunchArgs));
            // "Ann Lee" from -fullname comes back split at the space into first and last name.
            Assert.Equal("Ann", relaunched.FirstName);
            Assert.Equal("Lee", relaunched.LastName);
            Assert.Equal("ann@example.com", relaunched.EmailAddress);
            Assert.Equal("p\"w\\", relaunched.Password);
            Assert.True(relaunched.RelaunchedAfterUpgrade);
        }

        /// <summary>A refused value reads as absent, and App.AppStartup then refuses to start.</summary>
        [Theory]
        [InlineData("-softwareversion=10.2.7", true)]
        [InlineData("-softwareversion=10.2.x", false)]
        [InlineData("-launch=EXISTING", true)]
        [InlineData("-launch=MISSING", false)]
        [InlineData("-launchargs=-fullname=\"Ann Lee\" -reactivate -relaunchedafterupgrade=TRUE ", true)]
        [InlineData("-launchargs=-relaunchedafterupgrade=yes", false)]
        [InlineData("-launchargs=-email=ann@example.com -nosuchoption", false)]
        public void RefusedArgumentsReadAsAbsent(string argument, bool accepted)
        {
            string folder = Repo.TempFolder();
            File.WriteAllText(Path.Combine(folder, "EXISTING"), "");
            argument = argument.Replace("EXISTING", Path.Combine(folder, "EXISTING")).Replace("MISSING", Path.Combine(folder, "MISSING"));
            // Only loads the native library; the returned list is not used, and the argument below
            // bypasses splitting.
            WindowsShell.Arguments("load");

            var parameters = new RootAutoUpdateStartParameters(new[] { argument });

            // A refused version reads as null, while a refused path or argument string reads as
            // empty. For example, "10.2.x" is not a Version, so SoftwareVersion is null and
            // present is false.
            bool present = argument.StartsWith("-softwareversion") ? parameters.SoftwareVersion != null
                : argument.StartsWith("-launchargs") ? parameters.LaunchArgs.Length > 0
                : parameters.Launch.Length > 0;
            Assert.Equal(accepted, present);
        }

        /// <summary>
        /// A leading "/" and upper case are accepted ("/KILL"), but a bare word with no prefix,
        /// such as "help", sets nothing.
        /// </summary>
        [Theory]
        [InlineData("-help", true, false, null)]
        [InlineData("-?", true, false, null)]
        [InlineData("/KILL", false, true, null)]
        [InlineData("-culture=fr-FR", false, false, "fr-FR")]
        [InlineData("help", false, false, null)]
        public void BaseOptions(string argument, bool help, bool kill, string culture)
        {
            var parameters = new RootAutoUpdateStartParameters(new[] { argument });

            Assert.Equal(help, parameters.UserRequestsCommandLineArgumentHelp);
            Assert.Equal(kill, parameters.IsKillUIRequest);
            Assert.Equal(culture, parameters.CultureOverrideValue);
        }
    }
}
