/*
 * Tests that IsMissing treats .NET Framework 4.0 Full as missing when the Install value under its
 * local machine setup key is absent or 0, and present when it is 1, checking both the result and
 * the text written back.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Pelrenor.Setup.Tests
{
    public class CheckPreRequisitesTests
    {
        private const string DotNetKey = @"Software\Microsoft\NET Framework Setup\NDP\v4\Full";

        static CheckPreRequisitesTests()
        {
            // Mono keeps the machine hive in files and reads this folder once, at the first registry access.
            string hive = Path.Combine(Path.GetTempPath(), "checkprereq-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(hive);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", hive);
        }

        [Theory]
        [InlineData(null, true)]
        [InlineData(0, true)]
        [InlineData(1, false)]
        public void IsMissing_ReportsDotNet40FullFromInstallValue(int? install, bool expected)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(DotNetKey))
            {
                if (install.HasValue)
                {
                    key.SetValue("Install", install.Value);
                }
                else
                {
                    // Passing false stops DeleteValue from throwing when the value is already
                    // absent, so the null case also works on a fresh hive.
                    key.DeleteValue("Install", false);
                }
            }

            // The non-empty start shows that IsMissing replaces the text rather than appending to
            // it, and clears it when nothing is missing.
            string missing = "left from an earlier call";
            bool result = CheckPreRequisites.IsMissing(ref missing);

            string nl = Environment.NewLine;
            Assert.Equal(expected, result);
            Assert.Equal(expected ? nl + nl + ".NET Framework 4.0 Full Package" + nl + nl : String.Empty, missing);
        }
    }
}
