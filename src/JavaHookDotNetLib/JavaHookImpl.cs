/*
 * Implements the IJavaHook contract for the agent's ServiceHost by forwarding each operation
 * straight to the matching static JavaHook method. The native calls therefore run inside the agent
 * process, and their results, including null objects and strings, go back to the client as WCF
 * replies. Hello alone returns a fixed answer and never calls into the native library.
 */
using System;
using System.ServiceModel;

namespace DorbeTo.Hook
{
    /// <summary>
    /// ServiceHost creates instances of this class itself, so it relies on the implicit public
    /// parameterless constructor and holds no state of its own.
    /// </summary>
    public class JavaHookImpl : IJavaHook
    {
        public bool Start()
        {
            return JavaHook.Start();
        }
        public bool Stop()
        {
            return JavaHook.Stop();
        }

        public bool WaitForHello(uint timeoutMs)
        {
            return JavaHook.WaitForHello(timeoutMs);
        }

        public bool RestartAccessBridge()
        {
            return JavaHook.RestartAccessBridge();
        }

        public Int64 GetAccessibleContextFromHWND(IntPtr target) {
            return JavaHook.GetAccessibleContextFromHWND(target);
        }

        /// <summary>
        /// A null from the wrapper, returned when the native call fails, reaches the client as a
        /// null reply.
        /// </summary>
        public AccessibleContextInfo GetAccessibleContextInfo(Int64 context)
        {
            return JavaHook.GetAccessibleContextInfo(context);
        }

        public bool ReleaseJavaObject(Int64 javaObject)
        {
            return JavaHook.ReleaseJavaObject(javaObject);
        }

        public Int64 GetAccessibleChildFromContext(Int64 parentContext, int index)
        {
            return JavaHook.GetAccessibleChildFromContext(parentContext, index);
        }

        public bool IsJavaWindow(IntPtr window)
        {
            return JavaHook.IsJavaWindow(window);
        }

        public bool Click(Int64 context)
        {
            return JavaHook.Click(context);
        }

        /// <summary>
        /// The string arrives deserialized from the client's message and is then marshaled to
        /// native UTF-16 for the call.
        /// </summary>
        public bool SetTextContents(Int64 context, string text)
        {
            return JavaHook.SetTextContents(context, text);
        }

        /// <summary>
        /// The returned string has already been copied out of native memory by the interop layer
        /// before WCF serializes it.
        /// </summary>
        public string GetText(Int64 text)
        {
            return JavaHook.GetText(text);
        }

        public bool AddAccessibleSelectionFromContext(Int64 selection, int index)
        {
            return JavaHook.AddAccessibleSelectionFromContext(selection, index);
        }

        public bool RemoveAccessibleSelectionFromContext(Int64 selection, int index)
        {
            return JavaHook.RemoveAccessibleSelectionFromContext(selection, index);
        }

        public int GetAccessibleSelectionCountFromContext(Int64 selection)
        {
            return JavaHook.GetAccessibleSelectionCountFromContext(selection);
        }

        public bool ClearAccessibleSelectionFromContext(Int64 selection)
        {
            return JavaHook.ClearAccessibleSelectionFromContext(selection);
        }

        public Int64 GetAccessibleSelectionFromContext(Int64 selection, int index)
        {
            return JavaHook.GetAccessibleSelectionFromContext(selection, index);
        }

        public int GetAccessibleTableRowCount(Int64 parentContext)
        {
            return JavaHook.GetAccessibleTableRowCount(parentContext);
        }

        public int GetAccessibleTableColumnCount(Int64 parentContext)
        {
            return JavaHook.GetAccessibleTableColumnCount(parentContext);
        }

        public Int64 GetAccessibleTableCellInfo(Int64 table, int row, int column)
        {
            return JavaHook.GetAccessibleTableCellInfo(table, row, column);
        }

        public string GetVersion()
        {
            return JavaHook.GetVersion();
        }

        /// <summary>
        /// Answers without calling into JavaHookNative.dll, so a reply shows only that the service
        /// process is running and dispatching calls.
        /// </summary>
        public string Hello()
        {
            return "OK";
        }
    }
}
