using System;
using System.Text;
using System.Runtime.InteropServices;

namespace FileSystemService
{
    class PlatformAPI
    {
        [DllImport("coredll.dll", SetLastError = true)]
        public static extern Boolean SHGetSpecialFolderPath(IntPtr hwndOwner, System.Text.StringBuilder lpszPath, Folders nFolder, Boolean fCreate);

        public enum Folders : int
        {
            CSIDL_APPDATA = 26,
            CSIDL_DESKTOP = 0x0000,
            CSIDL_DESKTOPDIRECTORY = 0x0010,
            CSIDL_FAVORITES = 6,
            CSIDL_FONTS = 20,
            CSIDL_MYMUSIC = 13,
            CSIDL_MYPICTURES = 39,
            CSIDL_MYVIDEO = 14,
            CSIDL_PERSONAL = 5,
            CSIDL_PROFILE = 40,
            CSIDL_PROGRAM_FILES = 38,
            CSIDL_PROGRAMS = 2,
            CSIDL_RECENT = 8,
            CSIDL_STARTUP = 7,
            CSIDL_WINDOWS = 36,
        }

        [StructLayout(LayoutKind.Sequential)]
        public class SYSTEM_POWER_STATUS_EX2
        {
            public byte ACLineStatus;               // AC line status
            public byte BatteryFlag;                // Battery charge status
            public byte BatteryLifePercent;         // Percentage of full battery charge remaining
            public byte Reserved1;                  // Reserved for future use
            public UInt32 BatteryLifeTime;          // Number of seconds of battery life remaining, or 0xFFFFFFFF if remaining seconds are unknown
            public UInt32 BatteryFullLifeTime;      // Number of seconds of battery life when at full charge, or 0xFFFFFFFF if full lifetime is unknown
            public byte Reserved2;                  // Reserved for future use
            public byte BackupBatteryFlag;          // Backup battery charge status
            public byte BackupBatteryLifePercent;   // Percentage of full backup battery charge remaining
            public byte Reserved3;                  // Reserved for future use
            public UInt32 BackupBatteryLifeTime;    // Number of seconds of backup battery life remaining, or 0xFFFFFFFF if remaining seconds are unknown
            public UInt32 BackupBatteryFullLifeTime;// Number of seconds of backup battery life when at full charge, or 0xFFFFFFFF if full lifetime is unknown
            public UInt32 BatteryVoltage;           // Instantaneous battery voltage in mV, or 0 if instantaneous voltage in unknown
            public UInt32 BatteryCurrent;           // Instantaneous battery current in mA, or 0 if instantaneous current is unknown
            public UInt32 BatteryAverageCurrent;    // Average battery current in mA, or 0 if average current is unknown
            public UInt32 BatteryAverageInterval;   // Interval in milliseconds to which the value in BatteryAverageCurrent applies
            public UInt32 BatterymAHourConsumed;    // Accumulator of mA - hours consumed since last full charge, or 0 if accumulated mA - hours is unknown
            public UInt32 BatteryTemperature;       // Current battery temperature in C, or 0 if temperature is unknown
            public UInt32 BackupBatteryVoltage;     // Instantaneous backup battery voltage in mV, or 0 if instantaneous voltage is unknown
            public byte BatteryChemistry;           // Battery chemistry type

        }

        [DllImport("coredll.dll", SetLastError = true)]
        public static extern UInt32 GetSystemPowerStatusEx2(PlatformAPI.SYSTEM_POWER_STATUS_EX2 pSystemPowerStatusEx2, uint dwLen, bool fUpdate);

        [DllImport("coredll.dll", SetLastError = true)]
        public static extern bool GetDiskFreeSpaceEx(string lpDirectoryName, ref long lpFreeBytesAvailableToCaller, ref long lpTotalNumberOfBytes, ref long lpTotalNumberOfFreeBytes);


    }
}
