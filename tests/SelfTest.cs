using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpotyclipDesktop.Tests
{
    public class SelfTest
    {
        private static int Run(string browserFolder)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SpotyclipDesktop.exe");
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + exe + "\" --self-test") { UseShellExecute = false };
            start.EnvironmentVariables["WEBVIEW2_BROWSER_EXECUTABLE_FOLDER"] = browserFolder;
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void PassesWithTheRuntimeAndExitsFiveWithoutIt()
        {
            Assert.Equal(0, Run(""));
            Assert.Equal(5, Run(Path.Combine(Path.GetTempPath(), "no-webview2-runtime")));
        }
    }
}
