/*
 * Runs the built program in a child process with the command-line modes the shell menu uses, then
 * checks where the JPEG files land. The child inherits this process's XDG_DATA_HOME, so it reads
 * the settings saved into the sandbox.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace PdfToJpg.Tests
{
    /// <summary>The built exe, started as the right-click menu starts it.</summary>
    public class RightClickTests : Sandbox
    {
        void Start(string mode, params string[] pdfs)
        {
            // These settings are saved before the start so the child finds them; OpenFolder off
            // keeps a folder from opening after conversion.
            var settings = new Settings { OpenFolder = false, Dpi = 150, Quality = 70 };
            settings.Save();
            var info = new ProcessStartInfo("mono", "\"" + AppInfo.ExePath + "\" " + mode + " \"" + string.Join("\" \"", pdfs) + "\"") { UseShellExecute = false };
            // A child still running after 120 s fails the test.
            using (var p = Process.Start(info))
                Assert.True(p.WaitForExit(120000));
        }

        [Fact]
        public void HereWritesBesideThePdfAndSubIntoItsFolder()
        {
            string a = Pdf("a.pdf", 2);
            Start("--rc-here", a);
            Assert.True(File.Exists(At("a_1.jpg")) && File.Exists(At("a_2.jpg")));
            Start("--rc-sub", a);
            Assert.True(File.Exists(At("a/a_1.jpg")) && File.Exists(At("a/a_2.jpg")));
        }
    }
}
