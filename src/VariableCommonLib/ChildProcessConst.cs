namespace VariableCommonLib
{
  /// <summary>
  /// 子プロセスに関連する定数を含む class。
  /// </summary>
  public class ChildProcessConst {

    /* 定数群 */
    /// <summary>
    /// 起動コマンド文字列。(DB用)
    /// </summary>
    public static readonly string StartDbConnect = "ODBC";
    /// <summary>
    /// 起動コマンド文字列。(CSV用)
    /// </summary>
    public static readonly string StartCsvConnect = "CSV";
    /// <summary>
    /// 対象exeファイル名。
    /// </summary>
    public static readonly string ExeName = "DorbeToDataList.exe";
    /// <summary>
    /// IPv4側でListent着信するIP。
    /// </summary>
    public static readonly string ListenIPv4 = "127.0.0.1";
    /// <summary>
    /// IPv6側でListent着信するIP。
    /// </summary>
    public static readonly string ListenIPv6 = "::1";
    /// <summary>
    /// Message of correct connection between parent and child process
    /// 親子プロセス間の正常な接続のメッセージ
    /// </summary>
    public static readonly string MessageOk = "OK";
    /// <summary>
    /// 親子プロセス間の処置続行可能なエラーのメッセージ
    /// </summary>
    public static readonly string MessageError = "ERR";
    /// <summary>
    /// 親子プロセス間の処置続行不可能な致命的のメッセージ
    /// </summary>
    public static readonly string MessageCriticalError = "CRITICAL_ERR";

    /// <summary>
    /// Static readonly rather than const, so assemblies that reference it read the value at run
    /// time and pick up a change here without being rebuilt, as with the other constants in this
    /// class.
    /// </summary>
    public static readonly int Timer = 180000;

  }
}
