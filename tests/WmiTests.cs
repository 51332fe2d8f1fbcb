using System;
using System.IO;
using System.Linq;
using WindowsFormsApp2;
using Xunit;

public class WmiTests
{
    [Fact]
    public void HardwareFactsComeFromTheMachineWithTheLastInstanceWinning()
    {
        string cpu = File.ReadAllLines("/proc/cpuinfo").Last(l => l.StartsWith("model name")).Split(new[] { ':' }, 2)[1].Trim();
        string memory = File.ReadAllLines("/proc/meminfo").First(l => l.StartsWith("MemTotal:")).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[1];
        using (var form = new Form1())
        {
            Assert.Equal(cpu, form.GetComponent("Win32_Processor", "Name"));
            Assert.Equal(Environment.MachineName, form.GetComponent("Win32_ComputerSystem ", "name"));
            Assert.Equal(Environment.UserName, form.GetComponent("Win32_ComputerSystem ", "UserName"));
            Assert.Equal(memory, form.GetComponent("Win32_OperatingSystem ", "TotalVisibleMemorySize"));
            if (!Directory.Exists("/sys/class/drm"))
            {
                // A headless machine has no video controller instance.
                Assert.Equal("", form.GetComponent("Win32_VideoCOntroller", "Name"));
            }
        }
    }

    [Fact]
    public void DisksGiveModelSerialAndWholeGigabytesAndReadyDrivesGiveGibibytes()
    {
        using (var form = new Form1())
        {
            long bytes = long.Parse(form.GetComponent("Win32_DiskDrive", "Size"));
            // Size is cut to whole gigabytes by dividing by 10^9, so 500107862016 bytes gives 500.
            // TotalDisk instead divides by 1024 three times.
            string last = "Name: " + form.GetComponent("Win32_DiskDrive", "Model") + ". Serial: " + form.GetComponent("Win32_DiskDrive", "SerialNumber") + ". Size: " + bytes / 1000000000;
            Assert.Matches(@"^(Name: .*?\. Serial: .*?\. Size: \d+)+$", form.DiskInfor());
            Assert.EndsWith(last, form.DiskInfor());
            Assert.StartsWith("/" + new DriveInfo("/").TotalSize / 1024 / 1024 / 1024, form.TotalDisk());
        }
    }
}
