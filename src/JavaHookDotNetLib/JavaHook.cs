/*
 * Binds the exports of JavaHookNative.dll, each named with a JavaHook_ prefix, to static C#
 * methods through P/Invoke. Most are direct externs. GetAccessibleContextInfo is the one managed
 * wrapper: it passes a buffer for the native side to fill and copies part of it into an
 * AccessibleContextInfo. Java objects are exchanged as 64-bit handles. Every bool return uses
 * default P/Invoke marshaling as a 4-byte Win32 BOOL, so those exports must return a 32-bit value.
 */
using System;
using System.Runtime.InteropServices;

namespace DorbeTo.Hook
{
    public static class JavaHook
    {
        [DllImport("JavaHookNative.dll", EntryPoint = "JavaHook_Start", CharSet = CharSet.Unicode)]
        public static extern bool Start();
        [DllImport("JavaHookNative.dll", EntryPoint = "JavaHook_Stop", CharSet = CharSet.Unicode)]
        public static extern bool Stop();

        [DllImport("JavaHookNative.dll", EntryPoint = "JavaHook_WaitForHello", CharSet = CharSet.Unicode)]
        public static extern bool WaitForHello(uint timeoutMs);

        [DllImport("JavaHookNative.dll", EntryPoint = "JavaHook_RestartAccessBridge", CharSet = CharSet.Unicode)]
        public static extern bool RestartAccessBridge();

        /// <summary>
        /// The returned 64-bit handle is what the other calls take as their context argument.
        /// </summary>
        [DllImport("JavaHookNative.dll", EntryPoint = "JavaHook_GetAccessibleContextFromHWND", CharSet = CharSet.Unicode)]
        public static extern long GetAccessibleContextFromHWND(IntPtr target);


        /// <summary>
        /// Must match the native struct field for field. With CharSet.Unicode each ByValTStr is an
        /// inline UTF-16 array of SizeConst chars, so Marshal.SizeOf gives 2*1024*2 + 4*256*2 +
        /// 11*4 = 4096 + 2048 + 44 = 6188 bytes. Changing any order, size or type here shifts every
        /// later field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct AccessibleContextInfoRaw
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
            public string Name;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)]
            public string Description;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Role;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string Role_en_US;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string States;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string States_en_US;

            public int IndexInParent;
            public int ChildrenCount;
            public int X;
            public int Y;
            public int Width;
            public int Height;


            /// <summary>
            /// Description, Role, States and these five ints are unmarshalled, but
            /// GetAccessibleContextInfo does not copy them into AccessibleContextInfo.
            /// </summary>
            public int AccessibleComponent;
            public int AccessibleAction;
            public int AccessibleSelection;
            public int AccessibleText;
            public int AccessibleInterfaces;
        }

        /// <summary>
        /// Private because callers use the wrapper below. info points to a caller-owned buffer of
        /// the struct's size, which the native side fills when it returns true.
        /// </summary>
        [DllImport("JavaHookNative.dll", EntryPoint = "JavaHook_GetAccessibleContextInfo", CharSet = CharSet.Unicode)]
        private static extern bool GetAccessibleContextInfoRaw(Int64 context, IntPtr info);

        /// <summary>
        /// Returns null unless the native call reports success. The buffer comes from the COM task
        /// allocator and is freed after the call whether it succeeded or not, so the returned
        /// object holds no native memory.
        /// </summary>
        public static AccessibleContextInfo GetAccessibleContextInfo(Int64 context)
        {
            AccessibleContextInfo nativeInfo = null;
            AccessibleContextInfoRaw info = new AccessibleContextInfoRaw();

            // native に渡す構造体
            IntPtr pInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf(info));
            if (pInfo != IntPtr.Zero)
            {
                // 呼ぶ
                if (GetAccessibleContextInfoRaw(context, pInfo))
                {
                    // 戻り値を C# の構造体に
                    info = (AccessibleContextInfoRaw)Marshal.PtrToStructure(pInfo, info.GetType());
                    nativeInfo = new AccessibleContextInfo();
                    nativeInfo.Name = info.Name;
                    nativeInfo.RoleEnUS = info.Role_en_US;
                    nativeInfo.StatusEnUS = info.States_en_US;
                    nativeInfo.ChildrenCount = info.ChildrenCount;
                    nativeInfo.IndexInParent = info.IndexInParent;
                    nativeInfo.X = info.X;
                    nativeInfo.Y = info.Y;
                    nativeInfo.Width = info.Width;
                    nativeInfo.Height = info.Height;
                }
                Marshal.FreeCoTaskMem(pInfo);
            }

            return nativeInfo;
        }

        [DllImport("JavaHookNative.dll", EntryPoint = "JavaHook_ReleaseJavaObject", CharSet = CharSet.Unicode)]
        public static extern bool ReleaseJavaObject(Int64 javaObject);

        /// <summary>
        /// Unlike the other lookups here, this reports success as a bool and passes the found
        /// handle back through the out parameter.
        /// </summary>
        [DllImport("JavaHookNative.dll", EntryPoint = "JavaHook_GetAccessibleContextAt", CharSet = CharSet.Unicode)]
        public static extern bool GetAccessibleContextAt(Int64 parentContext, int x, int y, out Int64 context);

        [DllImport("JavaHookNative.dll", EntryPoint = "JavaHook_GetAccessibleChildFromContext", CharSet = CharSet.Unicode)]
        public static extern Int64 GetAccessibleChildFromContext(Int64 parentContext, int index);

        [DllImport("JavaHookNative.dll", EntryPoint = "JavaHook_GetAccessibleParentFromContext", CharSet = CharSet.Unicode)]
        public static extern Int64 GetAccessibleParentFromContext(Int64 childContext);

        [DllImport("JavaHookNative.dll", EntryPoint = "JavaHook_GetTopLevelObject", CharSet = CharSet.Unicode)]
        public static extern Int64 GetTopLevelObject(Int64 context);

        [DllImport("JavaHookNative.dll", EntryPoint = "JavaHook_IsJavaWindow", CharSet = CharSet.Unicode)]
        public static extern bool IsJavaWindow(IntPtr window);

        [DllImport("JavaHookNative.dll", EntryPoint = "JavaHook_Click", CharSet = CharSet.Unicode)]
        public static extern bool Click(Int64 context);

        /// <summary>
        /// text is passed as a pointer to a null-terminated UTF-16 copy that lives only for the
        /// duration of the call.
        /// </summary>
        [DllImport("JavaHookNative.dll", EntryPoint = "JavaHook_SetTextContents", CharSet = CharSet.Unicode)]
        public static extern bool SetTextContents(Int64 context, [MarshalAs(UnmanagedType.LPWStr)] string text);

        /// <summary>
        /// For a string return marshaled as LPWStr, the runtime copies the UTF-16 text and then
        /// frees the native pointer with CoTaskMemFree. The export must therefore return memory
        /// from CoTaskMemAlloc, or null, which yields null.
        /// </summary>
        [DllImport("JavaHookNative.dll", EntryPoint = "JavaHook_GetText", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        public static extern string GetText(Int64 text);

        [DllImport("JavaHookNative.dll", EntryPoint = "JavaHook_AddAccessibleSelectionFromContext", CharSet = CharSet.Unicode)]
        public static extern bool AddAccessibleSelectionFromContext(Int64 selection, int index);

        [DllImport("JavaHookNative.dll", EntryPoint = "JavaHook_RemoveAccessibleSelectionFromContext", CharSet = CharSet.Unicode)]
        public static extern bool RemoveAccessibleSelectionFromContext(Int64 selection, int index);

        [DllImport("JavaHookNative.dll", EntryPoint = "JavaHook_GetAccessibleSelectionCountFromContext", CharSet = CharSet.Unicode)]
        public static extern int GetAccessibleSelectionCountFromContext(Int64 selection);

        [DllImport("JavaHookNative.dll", EntryPoint = "JavaHook_ClearAccessibleSelectionFromContext", CharSet = CharSet.Unicode)]
        public static extern bool ClearAccessibleSelectionFromContext(Int64 selection);

        [DllImport("JavaHookNative.dll", EntryPoint = "JavaHook_GetAccessibleSelectionFromContext", CharSet = CharSet.Unicode)]
        public static extern Int64 GetAccessibleSelectionFromContext(Int64 selection, int index);

        [DllImport("JavaHookNative.dll", EntryPoint = "JavaHook_GetAccessibleTableRowCount", CharSet = CharSet.Unicode)]
        public static extern int GetAccessibleTableRowCount(Int64 parentContext);

        [DllImport("JavaHookNative.dll", EntryPoint = "JavaHook_GetAccessibleTableColumnCount", CharSet = CharSet.Unicode)]
        public static extern int GetAccessibleTableColumnCount(Int64 parentContext);

        [DllImport("JavaHookNative.dll", EntryPoint = "JavaHook_GetAccessibleTableCellInfo", CharSet = CharSet.Unicode)]
        public static extern Int64 GetAccessibleTableCellInfo(Int64 table, int row, int column);

        /// <summary>
        /// Same return-string rule as GetText: the runtime frees the returned buffer with
        /// CoTaskMemFree.
        /// </summary>
        [DllImport("JavaHookNative.dll", EntryPoint = "JavaHook_GetVersion", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.LPWStr)]
        public static extern string GetVersion();

        /// <summary>
        /// StartAgent and StopAgent return an int code rather than a bool.
        /// </summary>
        [DllImport("JavaHookNative.dll", EntryPoint = "JavaHook_StartAgent", CharSet = CharSet.Unicode)]
        public static extern int StartAgent(uint timeoutMs);

        [DllImport("JavaHookNative.dll", EntryPoint = "JavaHook_StopAgent", CharSet = CharSet.Unicode)]
        public static extern int StopAgent(uint timeoutMs);

        [DllImport("JavaHookNative.dll", EntryPoint = "JavaHook_IsAgentRunning", CharSet = CharSet.Unicode)]
        public static extern bool IsAgentRunning();

        [DllImport("JavaHookNative.dll", EntryPoint = "JavaHook_KillAgent", CharSet = CharSet.Unicode)]
        public static extern void KillAgent();

        /// <summary>
        /// The enum is marshaled through the out parameter as its underlying int.
        /// </summary>
        [DllImport("JavaHookNative.dll", EntryPoint = "JavaHook_GetElevationType", CharSet = CharSet.Unicode)]
        public static extern bool GetElevationType(IntPtr hWnd, out ElevationType elevationType);

        /// <summary>
        /// Members count up from 1: Default = 1, Full = 2, Limited = 3, the same numbering as the
        /// Windows TOKEN_ELEVATION_TYPE values.
        /// </summary>
        public enum ElevationType : int {
            Default = 1,
            Full,
            Limited
        }
    }
}
