/*
 * Checks Form1's installed-app list, administrator check, network identity and daily log file
 * against this machine's registry, account, network interfaces and log folder. The tests that
 * touch the registry and the log clean up or reset what they create, so a rerun sees the same
 * state.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using WindowsFormsApp2;
using Xunit;

public class Form1Tests
{
    const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    [Fact]
    public void AppListAddsEachDisplayNameWithDollarAndSkipsSubkeysWithout()
    {
        using (var form = new Form1())
        {
            string before = form.AppList();
            using (RegistryKey uninstall = Registry.LocalMachine.CreateSubKey(Uninstall))
            {
                uninstall.CreateSubKey("TestAppWithName").SetValue("DisplayName", "Test App");
                // This subkey has no DisplayName, so it must add nothing; the length check below
                // catches any text added for it.
                uninstall.CreateSubKey("TestAppWithoutName").SetValue("Version", "1.0");
                try
                {
                    string after = form.AppList();
                    Assert.Contains("Test App$", after);
                    // The list must grow by exactly the nine characters of "Test App$", the name
                    // and its dollar separator, and by nothing else.
                    Assert.Equal(before.Length + "Test App$".Length, after.Length);
                }
                finally
                {
                    uninstall.DeleteSubKeyTree("TestAppWithName");
                    uninstall.DeleteSubKeyTree("TestAppWithoutName");
                }
            }
        }
    }

    [Fact]
    public void IsAdministratorGivesTheRoleOfTheProcessAccount()
    {
        // IsAdministrator returns text, so the expected value is "True" only when the process runs
        // as root.
        Assert.Equal((Environment.UserName == "root").ToString(), Form1.IsAdministrator());
    }

    [Fact]
    public void NetworkIdentityTakesFirstPhysicalAddressAndNothingForAMissingType()
    {
        using (var form = new Form1())
        {
            // The expected MAC is the first non-empty physical address in the order the interfaces
            // are listed.
            string first = NetworkInterface.GetAllNetworkInterfaces().Select(n => n.GetPhysicalAddress().ToString()).First(a => a != "");
            Assert.Matches("^[0-9A-F]+$", form.GetMACAddress());
            Assert.Equal(first, form.GetMACAddress());
            // The test expects an empty string, not an exception, for an interface type the
            // machine doesn't have.
            Assert.Equal("", form.GetLocalIPv4(NetworkInterfaceType.Atm));
        }
    }

    [Fact]
    public void WriteToFileCreatesTheDailyLogThenAppends()
    {
        string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "ServiceLog_" + DateTime.Now.Date.ToShortDateString().Replace('/', '_') + ".txt");
        // Deleting first means the file holds only these two writes, even if an earlier run on the
        // same day left one behind.
        File.Delete(file);
        using (var form = new Form1())
        {
            form.WriteToFile("first");
            form.WriteToFile("second");
        }
        Assert.Equal(new[] { "first", "second" }, File.ReadAllLines(file));
    }
}
