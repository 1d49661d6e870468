/*
 * Declares the WCF service contract that clients call over the agent's named pipe, with one
 * operation per exposed native hook function plus Hello. Java objects travel as Int64 handles
 * produced by the native side. Handles returned by one operation are passed back in later ones,
 * for example to ReleaseJavaObject.
 */
using System;
using System.ServiceModel;

namespace DorbeTo.Hook
{
    // IXxxx のように「I」始まりの名前が推奨されるようだ。
    [ServiceContract]
    public interface IJavaHook
    {
        [OperationContract]
        bool Start();

        [OperationContract]
        bool Stop();

        /// <summary>
        /// timeoutMs is passed unchanged to the native WaitForHello.
        /// </summary>
        [OperationContract]
        bool WaitForHello(uint timeoutMs);

        [OperationContract]
        bool RestartAccessBridge();


        [OperationContract]
        Int64 GetAccessibleContextFromHWND(IntPtr target);

        /// <summary>
        /// The implementation returns null when the native call reports failure, and the client
        /// receives that null.
        /// </summary>
        [OperationContract]
        AccessibleContextInfo GetAccessibleContextInfo(Int64 context);


        [OperationContract]
        bool ReleaseJavaObject(Int64 javaObject);

        [OperationContract]
        Int64 GetAccessibleChildFromContext(Int64 parentContext, int index);

        [OperationContract]
        bool IsJavaWindow(IntPtr window);

        [OperationContract]
        bool Click(Int64 context);

        [OperationContract]
        bool SetTextContents(Int64 context, string text);

        /// <summary>
        /// The parameter named text is a context handle, not the text itself.
        /// </summary>
        [OperationContract]
        string GetText(Int64 text);


        // 行選択
        [OperationContract]
        bool AddAccessibleSelectionFromContext(Int64 selection, int index);

        [OperationContract]
        bool RemoveAccessibleSelectionFromContext(Int64 selection, int index);

        [OperationContract]
        int GetAccessibleSelectionCountFromContext(Int64 selection);

        [OperationContract]
        bool ClearAccessibleSelectionFromContext(Int64 selection);

        [OperationContract]
        Int64 GetAccessibleSelectionFromContext(Int64 selection, int index);


        [OperationContract]
        int GetAccessibleTableRowCount(Int64 parentContext);

        [OperationContract]
        int GetAccessibleTableColumnCount(Int64 parentContext);

        [OperationContract]
        Int64 GetAccessibleTableCellInfo(Int64 table, int row, int column);


        [OperationContract]
        string GetVersion();

        // 動作確認用
        // Monitor のプロセスに対して hello したいとき、死んでいてもプロセスが応答してしまうことがあるので、応答があること*だけ*を確認するために使用する
        [OperationContract]
        string Hello();
    }
}
