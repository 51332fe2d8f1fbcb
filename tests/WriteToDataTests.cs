/*
 * Drives Form1.WriteToData through each of its outcomes against a real SQL client: an unchanged
 * snapshot, a changed one, replay of lines queued in Disconnect.txt, a refused probe that queues,
 * and an unknown machine. Each test seeds DeviceService through parameterized queries, calls
 * WriteToData, then reads the table newest first and checks the captured console output and the
 * queue files. The single-user server option is how a refused login is produced, since it turns
 * away a login while another connection is open.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Principal;
using System.Threading;
using WindowsFormsApp2;
using Xunit;

// Runs WriteToData and IsServerConnected against the SQL Server stand-in, started fresh for each
// test with its data in a new folder, which is also the working folder that holds Disconnect.txt.
public class WriteToDataTests : IDisposable
{
    /// <summary>
    /// Pooling=false makes each Query a fresh login that is closed on dispose, so it doesn't keep
    /// holding the single-user slot.
    /// </summary>
    const string Database = "Data Source=127.0.0.1,1433;Initial Catalog=EVLANEX;User ID=sa;Password=test;Pooling=false";
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder with no
    /// database file and no Disconnect.txt.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    readonly string home = Directory.GetCurrentDirectory();
    readonly TextWriter console = Console.Out;
    readonly StringWriter output = new StringWriter();
    readonly Form1 form = new Form1();
    Process server;

    public WriteToDataTests()
    {
        Directory.CreateDirectory(folder);
        Directory.SetCurrentDirectory(folder);
        // Console output is captured so the tests can check what WriteToData prints, such as Ok or
        // NOT OK.
        Console.SetOut(output);
    }

    public void Dispose()
    {
        Stop();
        form.Dispose();
        Console.SetOut(console);
        Directory.SetCurrentDirectory(home);
        Directory.Delete(folder, true);
    }

    void Start(bool singleUser = false)
    {
        // The server is found four folders above the test binaries, so it must be built in Debug
        // before these tests run.
        string dll = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll"));
        // The --data option points the server at the test folder, so the first login creates
        // EVLANEX from DeviceService.sql there.
        server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --data \"{folder}\"" + (singleUser ? " -m" : "")) { UseShellExecute = false });
        // This polls with a bare TCP connection and no login, so it never takes the single-user
        // slot. There are up to 101 tries, 100 ms apart; after that the filter is false and the
        // SocketException reaches the test.
        for (int tries = 0; ; tries++)
        {
            try
            {
                new TcpClient("127.0.0.1", 1433).Close();
                return;
            }
            catch (SocketException) when (tries < 100)
            {
                Thread.Sleep(100);
            }
        }
    }

    // Also drops the pools, with the error that a failed login leaves in them for a while.
    void Stop()
    {
        if (!server.HasExited)
            server.Kill();
        // Waiting for exit means the next Start can't find the old server still answering on the
        // port.
        server.WaitForExit();
        SqlConnection.ClearAllPools();
    }

    DataTable Query(string sql, params object[] parameters)
    {
        using (var connection = new SqlConnection(Database))
        {
            connection.Open();
            var command = new SqlCommand(sql, connection);
            // Parameters arrive as pairs: even indexes are names and odd indexes are their values.
            for (int i = 0; i < parameters.Length; i += 2)
                command.Parameters.AddWithValue((string)parameters[i], parameters[i + 1]);
            var table = new DataTable();
            table.Load(command.ExecuteReader());
            return table;
        }
    }

    DataTable Rows()
    {
        return Query("select * from DeviceService Order by Time Desc");
    }

    // A row for this MAC that matches this machine on the seven compared fields, but for the CPU given.
    void Seed(DateTime time, string cpu)
    {
        // IP is seeded as 'old' so the tests can see whether WriteToData rewrote it. The other
        // fields come from the form itself, so only the CPU decides whether the snapshot matches.
        Query("INSERT INTO DeviceService (Time, Name, UserName, CPU, GPU, SeriRAM, DiskInfor, AppList, MAC, IP) values (@Time, @Name, @UserName, @CPU, @GPU, @SeriRAM, @DiskInfor, @AppList, @MAC, 'old')",
            "@Time", time, "@Name", form.GetComponent("Win32_ComputerSystem ", "name"), "@UserName", form.GetComponent("Win32_ComputerSystem ", "UserName"),
            "@CPU", cpu, "@GPU", form.GetComponent("Win32_VideoCOntroller", "Name"), "@SeriRAM", form.GetComponent("Win32_BaseBoard", "SerialNumber"),
            "@DiskInfor", form.DiskInfor(), "@AppList", form.AppList(), "@MAC", form.GetMACAddress());
    }

    string Cpu => form.GetComponent("Win32_Processor", "Name");

    string Ethernet => form.GetLocalIPv4(NetworkInterfaceType.Ethernet);

    string Wireless => form.GetLocalIPv4(NetworkInterfaceType.Wireless80211);

    [Fact]
    public void ProbeIsTrueWhileALoginIsAcceptedAndFalseWhenRefusedOrNothingListens()
    {
        Start(singleUser: true);
        using (var holder = new SqlConnection(Database))
        {
            holder.Open();
            // While holder is open, the single-user server refuses any other login, so the probe
            // must report false.
            Assert.False(Form1.IsServerConnected());
        }
        Stop();
        Start();
        Assert.True(Form1.IsServerConnected());
        Stop();
        // After Stop nothing listens on the port, which is the third case.
        Assert.False(Form1.IsServerConnected());
    }

    [Fact]
    public void UnchangedSnapshotPrintsOkAndOnlyRefreshesTheIP()
    {
        Start();
        Seed(DateTime.Now.AddDays(-1), Cpu);
        form.WriteToData();
        Assert.Equal("Ok", output.ToString().Trim());
        DataTable rows = Rows();
        Assert.Equal(1, rows.Rows.Count);
        // A single row means nothing was inserted. Its IP is now the Ethernet and wireless
        // addresses joined with nothing between them.
        Assert.Equal(Ethernet + Wireless, rows.Rows[0]["IP"]);
    }

    [Fact]
    public void ChangedSnapshotInsertsAFullRowWithTheAccountAsComputerName()
    {
        Start();
        Seed(DateTime.Now.AddDays(-1), "another CPU");
        form.WriteToData();
        Assert.StartsWith("NOT OK", output.ToString());
        DataTable rows = Rows();
        Assert.Equal(2, rows.Rows.Count);
        // The fresh row is the newest, so it is row 0 in Time Desc order. It must fill every
        // column, with ComputerName holding the account name.
        Assert.DoesNotContain(DBNull.Value, rows.Rows[0].ItemArray);
        Assert.Equal(WindowsIdentity.GetCurrent().Name, rows.Rows[0]["ComputerName"]);
        Assert.Equal(Cpu, rows.Rows[0]["CPU"]);
        Assert.Equal(Ethernet + Wireless, rows.Rows[0]["IP"]);
    }

    [Fact]
    public void ReplayInsertsQueuedLinesWithTheirOwnTimeBeforeTheFreshRowAndRenamesTheQueue()
    {
        Start();
        Seed(new DateTime(2026, 1, 1), "another CPU");
        // One queued line of fifteen ~-separated fields, whose time lies after the seed's. The
        // rows therefore order as fresh, queued, seeded.
        File.WriteAllText("Disconnect.txt", "9/1/2026 10:00:00~queued~user~False~model~queued CPU~gpu~board~8~board~/100~MAC1~App$~disk~10.0.0.1,\n");
        form.WriteToData();
        DataTable rows = Rows();
        Assert.Equal(3, rows.Rows.Count);
        Assert.Equal(Cpu, rows.Rows[0]["CPU"]);
        Assert.Equal(new DateTime(2026, 9, 1, 10, 0, 0), rows.Rows[1]["Time"]);
        Assert.Equal("queued CPU", rows.Rows[1]["CPU"]);
        Assert.Equal(8, rows.Rows[1]["RAM"]);
        Assert.Equal("10.0.0.1,", rows.Rows[1]["IP"]);
        // ComputerName stays null for a replayed line, unlike the fresh row.
        Assert.Equal(DBNull.Value, rows.Rows[1]["ComputerName"]);
        Assert.False(File.Exists("Disconnect.txt"));
        // The queue is renamed to Disconnect followed by day-month-year, written without leading
        // zeros.
        Assert.True(File.Exists("Disconnect" + DateTime.Now.Day + "-" + DateTime.Now.Month + "-" + DateTime.Now.Year + ".txt"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("9/1/2026 10:00:00~too~short\n")]
    public void EmptyOrShortQueueIsLeftInPlaceAndTheFreshRowStillGoesIn(string queue)
    {
        Start();
        Seed(new DateTime(2026, 1, 1), "another CPU");
        File.WriteAllText("Disconnect.txt", queue);
        form.WriteToData();
        DataTable rows = Rows();
        Assert.Equal(2, rows.Rows.Count);
        Assert.Equal(Cpu, rows.Rows[0]["CPU"]);
        // The queue file must be left exactly as written, whether it is empty or holds a line of
        // only three fields.
        Assert.Equal(queue, File.ReadAllText("Disconnect.txt"));
    }

    // Queued where the day comes first, the snapshot is then replayed with its own time, not refused or turned around.
    [Fact]
    public void RefusedProbeQueuesTheSnapshotAndAddsNoRowThenReplaysItWithItsOwnTime()
    {
        CultureInfo culture = CultureInfo.CurrentCulture;
        // The culture is changed for this test only and restored in finally, so the tests that
        // follow keep their own.
        CultureInfo.CurrentCulture = new CultureInfo("en-GB");
        try
        {
            // The queued time is taken a second early so the InRange check below still holds if
            // the queued time loses its fraction of a second.
            DateTime queued = DateTime.Now.AddSeconds(-1);
            Start(singleUser: true);
            Seed(DateTime.Now.AddDays(-1), "another CPU");
            form.WriteToData();
            Assert.StartsWith("NOT OK", output.ToString());
            string[] fields = File.ReadAllText("Disconnect.txt").TrimEnd('\n').Split('~');
            // The queue line has fifteen fields: the CPU at index 5, the MAC at 11, and both
            // addresses joined by a comma at 14.
            Assert.Equal(15, fields.Length);
            Assert.Equal(Cpu, fields[5]);
            Assert.Equal(form.GetMACAddress(), fields[11]);
            Assert.Equal(Ethernet + "," + Wireless, fields[14]);
            Stop();
            Start();
            // Only the seeded row is there, so the refused run added nothing.
            Assert.Equal(1, Rows().Rows.Count);
            form.WriteToData();
            DataTable rows = Rows();
            // Replay adds the queued snapshot and a fresh row, three rows in all. The queued row
            // sits in the middle, with its own time between the moment it was queued and now.
            Assert.Equal(3, rows.Rows.Count);
            Assert.InRange((DateTime)rows.Rows[1]["Time"], queued, DateTime.Now);
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void UnknownMachineGetsNothingInsertedOrQueued()
    {
        Start();
        form.WriteToData();
        // With no seeded row for this MAC, nothing is printed, inserted or queued.
        Assert.Equal("", output.ToString());
        Assert.Equal(0, Rows().Rows.Count);
        Assert.False(File.Exists("Disconnect.txt"));
    }
}
