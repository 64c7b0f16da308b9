/*
 * Checks that StoreMenu.Set(true) writes a .pdf shell entry named AppInfo.Name with two
 * subcommands, and that Set(false) removes it. The Sandbox puts the user's keys back afterwards.
 */
using Microsoft.Win32;
using Xunit;

namespace PdfToJpg.Tests
{
    public class StoreMenuTests : Sandbox
    {
        [Fact]
        public void TheSubmenuComesAndGoes()
        {
            const string key = @"Software\Classes\SystemFileAssociations\.pdf\shell\" + AppInfo.Name;
            StoreMenu.Set(true);
            using (var k = Registry.CurrentUser.OpenSubKey(key))
            {
                Assert.Equal(AppInfo.Name, k.GetValue("MUIVerb"));
                var here = k.OpenSubKey(@"shell\1Here");
                var sub = k.OpenSubKey(@"shell\2Sub");
                Assert.Equal(AppInfo.MenuHere, here.GetValue("MUIVerb"));
                // The command quotes the exe path, passes the mode flag and quotes %1, which the
                // shell replaces with the clicked file's path.
                Assert.Equal("\"" + AppInfo.ExePath + "\" --rc-here \"%1\"", here.OpenSubKey("command").GetValue(""));
                Assert.Equal(AppInfo.MenuSub, sub.GetValue("MUIVerb"));
                Assert.Equal("\"" + AppInfo.ExePath + "\" --rc-sub \"%1\"", sub.OpenSubKey("command").GetValue(""));
            }
            StoreMenu.Set(false);
            // Set(false) removes the whole entry, subkeys included.
            Assert.Null(Registry.CurrentUser.OpenSubKey(key));
        }
    }
}
