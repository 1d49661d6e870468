using System;

namespace VariableCommonLib
{
  /// <summary>
  /// プロセス間通信でやり取りするためのTimeZoneInfo。
  /// </summary>
  [Serializable]
  public class DbTimeZoneInfo
  {
    /// <summary>
    /// TimeZoneInfo。
    /// </summary>
    public TimeZoneInfo TimeZoneInfo { get; set; }
    /// <summary>
    /// 時間のフォーマット。
    /// </summary>
    public string[] Formats { get; private set; }

    /// <summary>
    /// コンストラクタ。
    /// </summary>
    /// <param name="timeZoneInfo">TimeZoneInfo。</param>
    /// <param name="formats">時間のフォーマット。</param>
    public DbTimeZoneInfo(TimeZoneInfo timeZoneInfo, params string[] formats) {
      this.TimeZoneInfo = timeZoneInfo;
      // With no formats passed, params gives an empty array, but an explicit null stays null; the
      // caller's array is kept as is, not copied.
      this.Formats = formats;
    }

  }
}
