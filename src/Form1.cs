/*
 * Collects a snapshot of this machine's hardware, user, admin role, installed programs, disks, MAC
 * and IP addresses, then reconciles it with the DeviceService table keyed by MAC. WriteToData
 * drives everything: it calls the WMI, registry, drive and network helpers to build strings, reads
 * the newest row for this MAC, and then either refreshes only that row's IP or inserts a new row.
 * If the server probe fails at the insert step, the snapshot is appended to Disconnect.txt as a
 * tilde-separated line. The next successful insert first replays those lines and then renames the
 * file. The form is hidden throughout and closes as soon as the write returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Security.Principal;
using System.Management;
using System.Data.SqlClient;
using System.ServiceProcess;
using System.Data;
using System.IO;
using System.Net.NetworkInformation;
using Microsoft.Win32;
using System.Net.Sockets;

namespace WindowsFormsApp2
{
    public partial class Form1 : Form
    {
        //khai 1 list danh sách để lưu các thông số của máy
        List<Computer> tamComputer = new List<Computer>();

        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The designer wires this to the Load event, so the window is hidden before it first
        /// paints.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            this.Hide();
        }


        //Hàm load form chạy chương trình lấy thông số
        private void Form1_Shown(object sender, EventArgs e)
        {
            // The designer wires this to the Shown event. All collection and database work runs
            // synchronously on the UI thread, and Close on the main form ends Application.Run and
            // with it the process.
            this.Hide();
            WriteToData();
            Close();
        }

        /// <summary>
        /// Holds one snapshot, with one property per DeviceService column. The constructor copies
        /// each argument into the property of the same meaning.
        /// </summary>
        public class Computer
        {
            public DateTime Time { get; set; }
            public string Name { get; set; }
            public string UserName { get; set; }
            public string IsAdmin { get; set; }
            public string Model { get; set; }
            public string CPU { get; set; }
            public string GPU { get; set; }
            public string Board { get; set; }
            public int RAM { get; set; }
            public string SeriRAM { get; set; }
            public string DiskComputer { get; set; }
            public string MAC { get; set; }
            public string AppList { get; set; }
            public string DiskInfor { get; set; }
            public string IPW { get; set; }
            public string IPE { get; set; }
            public Computer(DateTime time, string name, string username, string isadmin, string model, string cpu, string gpu, string board, int ram, string seriram, string diskcomputer, string mac, string app, string diskinfor, string ipw, string ipe)
            {
                Time = time;
                Name = name;
                UserName = username;
                IsAdmin = isadmin;
                Model = model;
                CPU = cpu;
                GPU = gpu;
                Board = board;
                RAM = ram;
                SeriRAM = seriram;
                DiskInfor = diskinfor;
                MAC = mac;
                AppList = app;
                DiskComputer = diskcomputer;
                IPW = ipw;
                IPE = ipe;
            }
        }

        /*Hàm  kiểm tra kết nối Server: Nếu mở được kết nối tới server trả về true,
        ngược lại trả về false.*/
        public static bool IsServerConnected()
        {
            // Opens a separate connection only to probe reachability. A SqlException, such as an
            // unreachable server or a refused login, maps to false, while any other exception
            // propagates to the caller.
            var l_oConnection = new SqlConnection(Properties.Settings.Default.EVLANEXConnectionString);
            try
            {
                l_oConnection.Open();
                return true;
            }
            catch (SqlException)
            {
                return false;
            }
        }

        //hàm ghi dử liệu lên server SQL và kiểm tra MAC address máy tồn tại hay không và các điều kiện IP,USERNAME,COMPUTERNAME.
        public void WriteToData()
        {
            SqlConnection myConnect = new SqlConnection(Properties.Settings.Default.EVLANEXConnectionString);
            // GetComponent keeps the value from the last WMI instance it enumerates, so with two
            // video controllers GPUname holds the second one's name.
            string CPUname = GetComponent("Win32_Processor", "Name");
            string GPUname = GetComponent("Win32_VideoCOntroller", "Name");
            string serialBoard = GetComponent("Win32_BaseBoard", "SerialNumber");
            // Both calls read the baseboard serial number, so the Board and SeriRAM columns always
            // receive the same value.
            string serialRAM = GetComponent("Win32_BaseBoard", "SerialNumber");
            string NameComputer = GetComponent("Win32_ComputerSystem ", "name");
            string Model_nameComputer = GetComponent("Win32_ComputerSystem ", "Model");
            // Convert.ToString inside GetComponent turns a null UserName, such as when nobody is
            // logged on interactively, into an empty string.
            string NameUserComputer = GetComponent("Win32_ComputerSystem ", "UserName");
            // TotalVisibleMemorySize is in kilobytes, and integer division truncates: 16,658,372
            // KB gives 16, and anything under 1,000,000 KB gives 0.
            int ramCapacity = Convert.ToInt32(GetComponent("Win32_OperatingSystem ", "TotalVisibleMemorySize")) / 1000000;
            string isAdmin = IsAdministrator();
            string appList = AppList();
            string diskInfor = DiskInfor();
            string diskComputer = TotalDisk();
            // This MAC is the lookup key for the whole reconciliation, so whichever adapter
            // GetMACAddress picks decides which stored history this machine matches.
            string addressM = GetMACAddress();
            string ipWireless = GetLocalIPv4(NetworkInterfaceType.Wireless80211);
            string ipEthenet = GetLocalIPv4(NetworkInterfaceType.Ethernet);
            // This Open lies outside every try block below, so an unreachable server throws here
            // before the offline queue is ever considered.
            myConnect.Open();
            // Sorting newest first means the single Read below sees the latest snapshot stored for
            // this MAC.
            SqlCommand cmd = new SqlCommand("select * from DeviceService where MAC = @MAC Order by Time Desc", myConnect);
            cmd.CommandType = System.Data.CommandType.Text;
            cmd.Parameters.AddWithValue("@MAC", addressM);
            SqlDataReader reader = cmd.ExecuteReader();
            // When no row exists for this MAC, this if has no else, so nothing is inserted or
            // queued.
            if (reader.Read())
            {
                int n = int.Parse(reader["ID"].ToString());
                // Only these seven fields are compared. A change limited to Model, Board, RAM,
                // IsAdmin or DiskComputer keeps the old row and only refreshes its IP, and AppList
                // and DiskInfor must match character for character, including enumeration order.
                if (reader["UserName"].ToString() == NameUserComputer && reader["Name"].ToString() == NameComputer && reader["CPU"].ToString() == CPUname && reader["GPU"].ToString() == GPUname && reader["SeriRAM"].ToString() == serialRAM && reader["DiskInfor"].ToString() == diskInfor && reader["AppList"].ToString() == appList)
                {
                    // Closing the connection also closes the open reader, which must happen first
                    // because the connection cannot run another command while a reader is open on
                    // it.
                    myConnect.Close();
                    myConnect.Open();
                    Console.WriteLine("Ok");
                    SqlCommand updateIP = new SqlCommand("update DeviceService SET IP=@IP where ID = @ID", myConnect);
                    updateIP.CommandType = System.Data.CommandType.Text;

                    updateIP.Parameters.AddWithValue("@ID", n);
                    updateIP.Parameters.AddWithValue("@IP", ipEthenet + ipWireless);
                    updateIP.ExecuteNonQuery();
                }
                else
                {
                    Console.WriteLine("NOT OK");

                    // Any exception in the replay, insert or queue paths ends up in the catch at
                    // the bottom and is only written to the console.
                    try
                    {
                        //myConnect được tự động kết nối và sửa dổi thông tin trong database
                        if (IsServerConnected())
                        {
                            // If Disconnect.txt is missing, FileInfo.Length throws
                            // FileNotFoundException. The catch below swallows it, so the fresh
                            // insert still runs.
                            try
                            {
                                // An empty queue file skips the replay and is left in place under
                                // its original name.
                                if (new FileInfo("Disconnect.txt").Length != 0)
                                {
                                    string[] lines = File.ReadAllLines("Disconnect.txt");

                                    foreach (string txtline in lines)
                                    {
                                        // The connection is closed at the start of every line and
                                        // reopened just before that line's insert, so each queued
                                        // record gets its own open.
                                        myConnect.Close();
                                        /* Tách phần tử theo ~ và thêm vào array
                                           [ 0 ] : Time
                                           [ 1 ] : Name
                                           [ 2 ] : UserName
                                           [ 3 ] : IS_Admin
                                           [ 4 ] : Model
                                           [ 5 ] : CPU
                                           [ 6 ] : GPU
                                           [ 7 ] : Board
                                           [ 8 ] : RAM
                                           [ 9 ] : SeriRam
                                           [ 10 ] : DiskComputer
                                           [ 11 ] : MAC
                                           [ 12 ] : ApplicationList
                                           [ 13 ] : DiskInfor
                                           [ 14 ] : IP
                                         */
                                        string[] occurrencies = txtline.Split(new[] { '~' });
                                        // Unlike the live insert below, this column list has no
                                        // ComputerName, so the @ComputerName value added for each
                                        // line does not reach the table.
                                        String lineInsertString = @"INSERT INTO dbo.DeviceService (Time, Name, UserName, IsAdmin, Model, CPU, GPU, Board, RAM, SeriRAM, DiskComputer, MAC, AppList, DiskInfor,IP) values(@Time, @Name, @UserName, @IsAdmin, @Model, @CPU, @GPU, @Board, @RAM, @SeriRAM, @DiskComputer, @MAC, @AppList, @DiskInfor,@IP)";
                                        SqlCommand lineInsertCommand = new SqlCommand(lineInsertString, myConnect);
                                        lineInsertCommand.Parameters.Add("@Time", occurrencies[0]);
                                        lineInsertCommand.Parameters.Add("@Name", occurrencies[1]);
                                        lineInsertCommand.Parameters.Add("@UserName", occurrencies[2]);
                                        lineInsertCommand.Parameters.Add("@IsAdmin", occurrencies[3]);
                                        lineInsertCommand.Parameters.Add("@ComputerName", WindowsIdentity.GetCurrent().Name);
                                        lineInsertCommand.Parameters.Add("@Model", occurrencies[4]);
                                        lineInsertCommand.Parameters.Add("@CPU", occurrencies[5]);
                                        lineInsertCommand.Parameters.Add("@GPU", occurrencies[6]);
                                        lineInsertCommand.Parameters.Add("@Board", occurrencies[7]);
                                        lineInsertCommand.Parameters.Add("@RAM", occurrencies[8]);
                                        lineInsertCommand.Parameters.Add("@SeriRAM", occurrencies[9]);
                                        lineInsertCommand.Parameters.Add("@DiskComputer", occurrencies[10]);
                                        lineInsertCommand.Parameters.Add("@MAC", occurrencies[11]);
                                        lineInsertCommand.Parameters.Add("@AppList", occurrencies[12]);
                                        lineInsertCommand.Parameters.Add("@DiskInfor", occurrencies[13]);
                                        // Field 14 holds "ethernet,wireless". A line with fewer
                                        // than fifteen parts, or one whose program names contain
                                        // '~', throws or shifts fields. The catch then abandons
                                        // the remaining lines, leaves the file unrenamed, and
                                        // keeps the rows already inserted, so those rows are
                                        // inserted again on the next replay.
                                        lineInsertCommand.Parameters.Add("@IP", occurrencies[14]);
                                        myConnect.Open();
                                        lineInsertCommand.ExecuteNonQuery();
                                    }
                                    // The new name is Disconnect<day>-<month>-<year>.txt with no
                                    // zero padding. If that name already exists from an earlier
                                    // replay the same day, Move throws after all rows were
                                    // inserted, and the catch swallows it.
                                    System.IO.File.Move("Disconnect.txt", "Disconnect" + DateTime.Now.Day.ToString() + "-" + DateTime.Now.Month.ToString() + "-" + DateTime.Now.Year.ToString() + ".txt");
                                }
                            }
                            catch (Exception)
                            {
                                Console.Write("OK");
                            }
                            // The connection is closed here and reopened just before the insert,
                            // so the insert gets a fresh open whether or not the replay threw.
                            myConnect.Close();
                            string insertString = @"INSERT INTO dbo.DeviceService (Time, Name, UserName, IsAdmin, ComputerName, Model, CPU, GPU, Board, RAM, SeriRAM, DiskComputer, MAC, AppList, DiskInfor, IP) values(@Time, @Name, @UserName, @IsAdmin,@ComputerName, @Model, @CPU, @GPU, @Board, @RAM, @SeriRAM, @DiskComputer, @MAC, @AppList, @DiskInfor,@IP)";
                            SqlCommand insertCommand = new SqlCommand(insertString, myConnect);
                            insertCommand.Parameters.Add("@Time", DateTime.Now);
                            insertCommand.Parameters.Add("@Name", NameComputer);
                            insertCommand.Parameters.Add("@UserName", NameUserComputer);
                            insertCommand.Parameters.Add("@IsAdmin", isAdmin);
                            // ComputerName receives the process's Windows account name, not the
                            // machine name, which goes into Name.
                            insertCommand.Parameters.Add("@ComputerName", WindowsIdentity.GetCurrent().Name);
                            insertCommand.Parameters.Add("@Model", Model_nameComputer);
                            insertCommand.Parameters.Add("@CPU", CPUname);
                            insertCommand.Parameters.Add("@GPU", GPUname);
                            insertCommand.Parameters.Add("@Board", serialBoard);
                            insertCommand.Parameters.Add("@RAM", ramCapacity.ToString());
                            insertCommand.Parameters.Add("@SeriRAM", serialRAM);
                            insertCommand.Parameters.Add("@DiskComputer", diskComputer);
                            insertCommand.Parameters.Add("@MAC", addressM);
                            insertCommand.Parameters.Add("@AppList", appList);
                            insertCommand.Parameters.Add("@DiskInfor", diskInfor);
                            insertCommand.Parameters.Add("@IP", ipEthenet + ipWireless);
                            myConnect.Open();
                            insertCommand.ExecuteNonQuery();
                        }

                        else
                        {
                            // This branch is reached only when a row exists for this MAC, its
                            // compared fields differ, and the server probe just failed.
                            // The fifteen fields follow the order the replay expects. Time is
                            // written as ISO 8601, which the server reads the same in any language,
                            // RAM is the truncated figure, and ComputerName is left out because the
                            // replay takes it from whoever runs the replay.
                            string line = DateTime.Now.ToString("s") + "~" + NameComputer + "~" + NameUserComputer + "~" + isAdmin + "~" + Model_nameComputer + "~" + CPUname + "~" + GPUname + "~" + serialBoard + "~" + ramCapacity.ToString() + "~" + serialRAM + "~" + diskComputer + "~" + addressM + "~" + appList + "~" + diskInfor + "~" + ipEthenet + "," + ipWireless + "\n";
                            // AppendAllText creates the file if needed. The relative name resolves
                            // against the current working directory, the same place the replay
                            // reads from.
                            System.IO.File.AppendAllText("Disconnect.txt", line);
                        }
                    }
                    catch
                    {
                        Console.Write("Not OK");
                    }
                }
            }
            // Closing the connection also closes the reader, whichever path ran above.
            myConnect.Close();
        }

        //Hàm kiểm tra quyền admin
        public static string IsAdministrator()
        {
            // The check uses the process token, so under UAC a member of Administrators running
            // unelevated reports "False". The result is bool.ToString, either "True" or "False".
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                WindowsPrincipal principal = new WindowsPrincipal(identity);
                return principal.IsInRole(WindowsBuiltInRole.Administrator).ToString();
            }
        }

        //Hàm lấy địa chỉ IP theo loại trả chả về địa chỉ IP theo yêu cầu 
        public string GetLocalIPv4(NetworkInterfaceType _type)
        {
            // The result stays empty when no adapter of the requested type is up. Each match
            // overwrites the previous one, so the last IPv4 address of the last matching adapter
            // wins, and IPv6 addresses are skipped.
            string output = "";
            foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (item.NetworkInterfaceType == _type && item.OperationalStatus == OperationalStatus.Up)
                {
                    foreach (UnicastIPAddressInformation ip in item.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            output = ip.Address.ToString();
                        }
                    }
                }
            }
            return output;
        }

        //Hàm lấy danh sách ứng dụng
        public string AppList()
        {
            string uninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(uninstallKey))
            {
                // The result is every DisplayName followed by '$', for example "A$B$", in subkey
                // enumeration order. It is compared verbatim with the stored AppList, so any
                // install, removal or reordering counts as a change.
                string output = string.Empty;
                foreach (string skName in rk.GetSubKeyNames())
                {
                    using (RegistryKey sk = rk.OpenSubKey(skName))
                    {
                        // Uninstall subkeys without a DisplayName, such as update or component
                        // entries, add nothing.
                        if (sk.GetValue("DisplayName") != null)
                        {
                            output += sk.GetValue("DisplayName")?.ToString() + "$";
                        }
                    }
                }
                return output;
            }
        }

        //Hàm lấy thông số ổ cứng
        public string DiskInfor()
        {
            // Each physical disk appends its own segment with no separator between disks, and the
            // result is compared verbatim in WriteToData.
            ManagementObjectSearcher moSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
            string diskInfo = "";
            foreach (ManagementObject wmi_HD in moSearcher.Get())
            {
                // Size is in bytes, and null for a drive without media, which counts as 0. It is
                // divided by 10^9 and truncated: 500107862016 becomes "500".
                string size = (Convert.ToUInt64(wmi_HD["Size"]) / 1000000000).ToString();
                // Convert.ToString turns a null model or serial into an empty string.
                diskInfo = diskInfo + "Name: " + Convert.ToString(wmi_HD["Model"]) + ". Serial: " + Convert.ToString(wmi_HD["SerialNumber"]) + ". Size: " + size;
            }
            return diskInfo;
        }

        //Hàm lấy tổng diện tích của ổ cứng
        public string TotalDisk()
        {
            // Only ready drives count, since TotalSize on an empty card reader or optical drive
            // would throw.
            DriveInfo[] drives = DriveInfo.GetDrives();
            string processOutput = "";
            foreach (DriveInfo d in drives)
            {
                if (d.IsReady)
                {
                    // Each drive adds its root name and its size in whole GiB with no separator. A
                    // 255,054,893,056-byte C: contributes "C:\237".
                    processOutput += d.Name + (d.TotalSize / 1024 / 1024 / 1024).ToString();
                }
            }
            return processOutput;
        }

        //Hàm lấy mac address
        public string GetMACAddress()
        {
            // Interfaces are taken in enumeration order. The first one with a non-empty physical
            // address, written as bare hex digits, is kept, and the empty check skips the rest
            // after that.
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
            String sMacAddress = string.Empty;

            foreach (NetworkInterface adapter in nics)
            {
                if (sMacAddress == String.Empty)
                {
                    sMacAddress = adapter.GetPhysicalAddress().ToString();

                }
            }
            return sMacAddress;
        }

        //Tạo hàm lấy tất cả thông số cho máy tín
        public string GetComponent(string hwclass, string property)
        {

            // Runs a WQL "SELECT *" against root\CIMV2. It returns the named property of the last
            // instance enumerated, or an empty string if the class has no instances or the value
            // is null.
            ManagementObjectSearcher mos = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM " + hwclass);
            string value = "";
            foreach (ManagementObject mo in mos.Get())
            {
                value = Convert.ToString(mo[property]);
            }
            return value;
        }

        //Tạo hàm ghi line lấy dử liệu vào file text
        public void WriteToFile(string Message)
        {
            // Keeps one log file per day under a Logs folder next to the executable, with the
            // short date's slashes turned into underscores. Either branch ends up writing Message
            // as a single line.
            string path = AppDomain.CurrentDomain.BaseDirectory + "\\Logs";
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            string filepath = AppDomain.CurrentDomain.BaseDirectory + "\\Logs\\ServiceLog_" + DateTime.Now.Date.ToShortDateString().Replace('/', '_') + ".txt";
            if (!File.Exists(filepath))
            {
                // Create a file to write to.   
                using (StreamWriter sw = File.CreateText(filepath))
                {
                    sw.WriteLine(Message);
                }
            }
            else
            {
                using (StreamWriter sw = File.AppendText(filepath))
                {
                    sw.WriteLine(Message);
                }
            }
        }

    }
}
