/*
 * Sends and receives string arrays between the parent and child processes as a line-based frame,
 * and reads a serialized DbTimeZoneInfo from a network stream. WriteStringArray writes a count
 * line, then for each element a null flag line and, for non-null elements, an escape flag line and
 * the text line. ReadStringArray must consume those lines in exactly that order, reading each line
 * through ReadWithTimer so that a stalled peer raises an exception instead of blocking forever.
 * Any string containing CR or LF is escaped so that it fits on one line.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Runtime.Serialization.Formatters.Binary;
using System.Runtime.Serialization;

namespace VariableCommonLib
{
  /// <summary>
  /// プロセス間通信コマンドのユーティリティclass。
  /// </summary>
  public static class StreamCommandUtil
  {

    /// <summary>
    /// 同期データ更新コマンド。
    /// </summary>
    public static readonly string SyncSetDataCommand = "setDataSync";
    /// <summary>
    /// 同期任意行の任意変数値読込コマンド。
    /// </summary>
    public static readonly string SyncReadRowValueCommand = "readRowValueSync";
    /// <summary>
    /// 同期更新TimeZoneまたは時間フォーマットコマンド。
    /// </summary>
    public static readonly string SyncUpdateTimeZoneOrTimeFormatCommand = "updateTimeZoneOrTimeFormatSync";
    /// <summary>
    /// 同期削除コマンド。
    /// </summary>
    public static readonly string SyncRemoveCommand = "removeSync";

    /// <summary>
    /// NULLの場合のint値。
    /// </summary>
    private const int NullInt = -1;
    /// <summary>
    /// NULLではない場合のint値。
    /// </summary>
    private const int NonNullInt = 0;

    /// <summary>
    /// エスケープ有りの場合のint値。
    /// </summary>
    private const int Escaped = -1;
    /// <summary>
    /// エスケープ無しの場合のint値。
    /// </summary>
    private const int NoEscaped = 0;

    /// <summary>
    /// 改行通常検索用の文字列。
    /// </summary>
    private static readonly string SearchCrLfPtn = "[\\r\\n]";
    /// <summary>
    /// 改行コード用文字列（Carriage Return。CR）。
    /// </summary>
    private static readonly string CR = "\r";
    /// <summary>
    /// 改行コード用文字列（Line feed。 LF）。
    /// </summary>
    private static readonly string LF = "\n";
    /// <summary>
    /// エスケープ変換時の改行コード用文字列（Carriage Return。CR）。
    /// </summary>
    private static readonly string EscapeCR = "\\r";
    /// <summary>
    /// エスケープ変換時の改行コード用文字列（Line feed。 LF）。
    /// </summary>
    private static readonly string EscapeLF = "\\n";
    /// <summary>
    /// バックスラッシュ。
    /// </summary>
    private static readonly string BackSlash = "\\";
    /// <summary>
    /// エスケープ変換時のバックスラッシュ。
    /// </summary>
    private static readonly string EscapeBackSlash = "\\\\";

    /// <summary>
    /// エスケープバックスラッシュ通常検索用の文字列。
    /// </summary>
    private static readonly string StrEscapeCR = "\\\\r";
    /// <summary>
    /// エスケープバックスラッシュ通常検索用の文字列。
    /// </summary>
    private static readonly string StrEscapeLF = "\\\\n";

    /// <summary>
    /// StreamWriterによるコマンド文字列の書込。
    /// </summary>
    /// <param name="streamWriter">StreamWriter。</param>
    /// <param name="targetData">対象データ（文字列の配列）。</param>
    public static void WriteStringArray(StreamWriter streamWriter, string[] targetData) {

      // 対象データがNULLの場合
      if (targetData == null)
      {
        // A null array is sent as the single line -1, with no count or elements after it; the
        // reader returns null for it.
        streamWriter.WriteLine(NullInt);
        return;
      }

      // 対象データの要素数
      streamWriter.WriteLine(targetData.Length);
      // An empty array writes only the count 0, and the reader then returns an empty array, not
      // null.
      for (int index = 0; index < targetData.Length; ++index)
      {
        // コマンド文字列が存在しない場合
        if (targetData[index] == null)
        {
          // A null element is sent as just the -1 line, so the reader must not expect an escape
          // flag or text line after it.
          streamWriter.WriteLine(NullInt);
          continue;
        }

        // 値がNULLではなかった場合
        streamWriter.WriteLine(NonNullInt);

        // 文字列の取得
        string targetStr = targetData[index];
        // 文字列内に改行コードが存在する場合は、エスケープ
        if (Regex.IsMatch(targetStr, SearchCrLfPtn))
        {
          // The flag -1 tells the reader to undo the escaping. Strings without CR or LF get flag 0
          // and are sent unchanged, even if they contain backslashes.
          streamWriter.WriteLine(Escaped);

          // エスケープシーケンスに置換(元のバックスラッシュもエスケープ)
          targetStr = targetStr.Replace(BackSlash, EscapeBackSlash);
          // Backslashes are doubled before CR and LF are replaced, so that literal text such as
          // backslash-r stays apart from an escaped CR. For example, a\b followed by a CRLF
          // becomes a\\b\r\n on the wire.
          targetStr = Regex.Replace(targetStr, CR, EscapeCR);
          targetStr = Regex.Replace(targetStr, LF, EscapeLF);
        }
        // エスケープ無し状態
        else
        {
          streamWriter.WriteLine(NoEscaped);
        }

        // After escaping, the text is sure to fill exactly one line, which ReadLine on the other
        // side reads back as one element.
        streamWriter.WriteLine(targetStr);
      }
    }

    /// <summary>
    /// StreamReaderによるコマンド文字列の読込。
    /// </summary>
    /// <param name="streamReader">StreamReader。</param>
    /// <param name="timer">タイムアウト用タイマー。</param>
    /// <returns>読み込んだデータ（文字列の配列）。</returns>
    public static string[] ReadStringArray(StreamReader streamReader, int timer) {

      if (streamReader == null)
      {
        throw new Exception("StreamReader Null...");
      }

      // 対象データがnull
      string valuesNumber = ReadWithTimer(streamReader, timer);
      // The count line is compared as text with -1; any other value is passed to int.Parse, which
      // throws on a line that is not a number.
      if (valuesNumber.Equals(NullInt.ToString()))
        return null;
      
      // 対象データの要素数
      string[] returnData = new string[int.Parse(valuesNumber)];
      // Each pass consumes one line for a null element, or three lines (null flag, escape flag,
      // text) otherwise, mirroring WriteStringArray.
      for (int index = 0; index < returnData.Length; ++index)
      {
        // コマンド文字列が存在しない場合。
        if (ReadWithTimer(streamReader, timer).Equals(NullInt.ToString()))
        {
          returnData[index] = null;
          continue;
        }

        string escapedFlag = ReadWithTimer(streamReader, timer);
        string targetStr = ReadWithTimer(streamReader, timer);

        // エスケープシーケンス処理
        if (escapedFlag.Equals(Escaped.ToString()))
        {
          // エスケープシーケンスから元に戻す(先頭から順に1つずつ)
          targetStr = Regex.Replace(targetStr, StrEscapeCR + "|" + StrEscapeLF + "|" + Regex.Escape(EscapeBackSlash),
            match => match.Value.Equals(EscapeCR) ? CR : match.Value.Equals(EscapeLF) ? LF : BackSlash);
          // The single regex pass scans from left to right, so the wire text \\r decodes to a
          // backslash followed by r, while \r decodes to a CR.
          returnData[index] = targetStr;
        }
        else
        {
          returnData[index] = targetStr;
        }

      }

      return returnData;

    }

    /// <summary>
    /// StreamReaderによる文字列の読込。
    /// </summary>
    /// <param name="streamReader">StreamReader。</param>
    /// <param name="timer">タイムアウト用タイマー。</param>
    /// <returns>読み込んだ文字列。</returns>
    public static string ReadWithTimer(StreamReader streamReader, int timer) {

      if (streamReader == null)
      {
        throw new Exception("StreamReader Null...");
      }

      Task<string> resultTask = streamReader.ReadLineAsync();
      // The read races a delay of timer milliseconds, and .Result blocks the calling thread until
      // one of them finishes.
      if (Task.WhenAny(resultTask, Task.Delay(timer)).Result.Equals(resultTask))
      {
        return resultTask.Result;
      }
      else
      {
        // On timeout an exception is thrown, and the line read is not awaited any further.
        throw new Exception("TimeOut Reading...");
      }
    }

    /// <summary>
    /// NetworkStreamによるTimeZoneInfo情報の読込。
    /// </summary>
    /// <param name="networkStream">NetworkStream。</param>
    /// <param name="timer">タイムアウト用タイマー。</param>
    /// <returns>読み込んだTimeZoneInfo情報。</returns>
    public static DbTimeZoneInfo ReadTimeZoneInfo(NetworkStream networkStream, int timer) {

      if (networkStream == null)
      {
        throw new Exception("NetworkStream Null...");
      }

      // The sender must have written the object with a BinaryFormatter-compatible serialization of
      // DbTimeZoneInfo, which is marked [Serializable] for this.
      IFormatter formatter = new BinaryFormatter();
      // タイムアウト判定用タスク
      Task<DbTimeZoneInfo> resultTask = Task.Run(() => (DbTimeZoneInfo)formatter.Deserialize(networkStream));
      // Deserialize is a blocking call, so it runs on a pool thread, letting the same timeout race
      // as in ReadWithTimer bound it.
      if (Task.WhenAny(resultTask, Task.Delay(timer)).Result.Equals(resultTask))
      {
        return resultTask.Result;
      }
      else
      {
        throw new Exception("TimeOut Reading...");
      }

    }

  }
}
