/*
 * Reads a few Win32_Process properties over WMI and uses them to find out whether the current
 * process descends from a process with a given executable name. The constructor queries one
 * process id and marks the object valid only when the name, parent id and creation time were all
 * read and parsed. CheckParent walks up the parent ids from the current process, building one such
 * object per step. It stops when it finds the name or reaches an ancestor that is invalid or newer
 * than the current process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Management;

/*
 * Native Messaging Host for DorbeTo™ Browser Extension
 */
namespace ChromeNativeMessagingHost
{
    /// <summary>
    /// Win32_Processの情報
    /// </summary>
    public class WmiWin32Process
    {
        private static readonly string[] ALL_KEYS =
        {
            "CreationClassName",
            "Caption",
            "CommandLine",
            "CreationDate",
            "CSCreationClassName",
            "CSName",
            "Description",
            "ExecutablePath",
            "ExecutionState",
            "Handle",
            "HandleCount",
            "InstallDate",
            "KernelModeTime",
            "MaximumWorkingSetSize",
            "MinimumWorkingSetSize",
            "Name",
            "OSCreationClassName",
            "OSName",
            
            "OtherOperationCount",
            "OtherTransferCount",
            "PageFaults",
            "PageFileUsage",
            "ParentProcessId",
            "PeakPageFileUsage",
            "PeakVirtualSize",
            "PeakWorkingSetSize",
            "Priority",
            "PrivatePageCount",
            "ProcessId",
            "QuotaNonPagedPoolUsage",
            "QuotaPagedPoolUsage",
            "QuotaPeakNonPagedPoolUsage",
            "QuotaPeakPagedPoolUsage",
            "ReadOperationCount",
            "ReadTransferCount",
            "SessionId",
            "Status",
            "TerminationDate",
            "ThreadCount",
            "UserModeTime",
            "VirtualSize",
            "WindowsVersion",
            "WorkingSetSize",
            "WriteOperationCount",
            "WriteTransferCount",
        };

        /// <summary>
        /// The three properties the constructor needs; Query selects these unless all is true, in
        /// which case it uses ALL_KEYS.
        /// </summary>
        private static readonly string[] KEYS =
        {
            "Name",
            "ParentProcessId",
            "CreationDate",
        };

        public int ProcessId { get; private set; }
        public int ParentId { get; private set; }
        public string Name { get; private set; }
        public DateTime CreationDate { get; private set; }
        public bool IsValid { get; private set; }

        public WmiWin32Process(int pid)
        {
            // These invalid defaults stay in place, with CreationDate at DateTime.MinValue,
            // whenever the query or any check below fails.
            ProcessId = 0;
            ParentId = 0;
            Name = string.Empty;
            IsValid = false;

            var info = Query(pid);
            DateTime creationDate;

            // WMI returns CreationDate as text in its yyyyMMddHHmmss.ffffff form followed by a UTC
            // offset. The first 21 characters keep the local date and time to the microsecond and
            // drop the offset. ParentProcessId arrives as a uint.
            if (info != null
                && info.ContainsKey("Name") && info["Name"] is string
                && info.ContainsKey("ParentProcessId") && info["ParentProcessId"] is uint
                && info.ContainsKey("CreationDate") && info["CreationDate"] is string && DateTime.TryParseExact((info["CreationDate"] as string).Substring(0, 21), "yyyyMMddHHmmss.ffffff", null, DateTimeStyles.None, out creationDate)
                )
            {
                ProcessId = pid;
                ParentId = (int)((uint)info["ParentProcessId"]);
                Name = info["Name"] as string;
                CreationDate = creationDate;
                IsValid = true;
            }
        }

        private static Dictionary<string, object> Query(int pid, bool all = false)
        {
            Dictionary<string, object> obj = null;
            string[] keys = all ? ALL_KEYS : KEYS;
            try
            {
                string wql = string.Format("SELECT {0} FROM Win32_Process WHERE ProcessId={1}",
                    string.Join(",", keys), pid);

                using (ManagementObjectSearcher searcher =
                    new ManagementObjectSearcher("root\\cimv2", wql))
                using (ManagementObjectCollection items = searcher.Get())
                using (ManagementObjectCollection.ManagementObjectEnumerator enumerator = items.GetEnumerator())
                {
                    // Only the first match is used. Properties that WMI reports as null are left
                    // out, and the constructor then treats the process as invalid.
                    if (enumerator.MoveNext())
                    {
                        obj = new Dictionary<string, object>();
                        foreach (string key in keys)
                        {
                            if (enumerator.Current[key] != null)
                            {
                                obj.Add(key, enumerator.Current[key]);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any WMI failure is reported the same way as no matching process, by returning
                // null.
                obj = null;
            }
            return obj;
        }

        public override string ToString()
        {
            return string.Format("<WmiWin32Process:ProcessId={0},ParentId={1},Name={2},CreationDate={3},IsValid={4}>",
                ProcessId, ParentId, Name, CreationDate, IsValid);
        }

        public static bool CheckParent(string name)
        {
            bool result = false;
            WmiWin32Process process = new WmiWin32Process(Process.GetCurrentProcess().Id);

            if (process.IsValid)
            {
                WmiWin32Process parent;
                int parentPid = process.ParentId;
                while (true)
                {
                    parent = new WmiWin32Process(parentPid);

                    // Stops at a missing process or at one created after the current process,
                    // since a pid taken over by a newer process cannot be a real ancestor.
                    if (!parent.IsValid || process.CreationDate < parent.CreationDate)
                    {
                        break;
                    }
                    // The name comparison ignores case, so MSEDGE.EXE matches msedge.exe.
                    if (string.Compare(name, parent.Name, true) == 0)
                    {
                        result = true;
                        break;
                    }
                    // Example: for a host started by a helper that chrome.exe started, the first
                    // step sees the helper and the next sees chrome.exe, which returns true.
                    parentPid = parent.ParentId;
                }
            }
            return result;
        }
    }
}
