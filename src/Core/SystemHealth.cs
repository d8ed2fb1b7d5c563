/*
 * Plain data holders for disk, battery, process and installed program reports. DiskHealth.Ok is
 * true only when Status is exactly "Saudável".
 */
using System;
using System.Management;
using Microsoft.Win32;

namespace Cylelix.Core
{
    public sealed class DiskHealth
    {
        public string Name, Type, Status;
        public long Size;
        public int? Temperature, Wear;
        public bool Ok => Status == "Saudável";
    }

    public sealed class BatteryHealth
    {
        public long Design, Full;
        public int Cycles;
        /// <summary>
        /// Full capacity as a rounded percent of design capacity: 45000 of 50000 gives 90, and a
        /// Design of zero or less gives 0.
        /// </summary>
        public int Percent => Design <= 0 ? 0 : (int)Math.Round(Full * 100.0 / Design);
    }

    public sealed class HeavyProcess
    {
        public string Name;
        public long RamMb;
        public double Cpu;
    }

    public sealed class InstalledProgram
    {
        public string Name, Publisher, Version, UninstallString, QuietUninstall, InstallDate;
        public long SizeKb;
    }
}
