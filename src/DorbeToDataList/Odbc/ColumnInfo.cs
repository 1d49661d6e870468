/*
 * Holds the type number and name of one column from a full-table SELECT, and converts text values
 * from the parent into values for a database update. OdbcTypeChange switches on the type number.
 * Integer-like, double, numeric and real columns are only checked for parseable text and keep the
 * string. Long binary columns become a byte array read from hex text, timestamp columns become
 * Unix milliseconds via the supplied formats, and every other type passes the string through.
 * OdbcSub reads columns through GetColType and GetColName.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DataList.Odbc {

    /// <summary>
    /// <para>Table全てをSELECTしたときの結果に対しての、列の情報を納めたクラス</para>
    /// <para>databaseに依存する型名は取得できない、.NETが知っているタイプのみ取得できる</para>
    /// </summary>
    public class ColumnInfo {

        /// <summary>
        /// Type numbers compared against colType and the odbcType argument. NoDefine and Unknown
        /// are not listed in the switch and land in its default branch.
        /// </summary>
        private const int OdbcsqlTypeGuid       = -11;
        private const int OdbcsqlTypeBit        = -7;
        private const int OdbcsqlTypeTinyInt    = -6;
        private const int OdbcsqlTypeBigInt     = -5;
        private const int OdbcsqlTypeLongVarBinary = -4;
        private const int OdbcsqlTypeVarBinary  = -3;
        private const int OdbcsqlTypeBinary     = -2;
        private const int OdbcsqlTypeLongVarChar = -1;
        private const int OdbcsqlTypeNoDefine   = -10;
        private const int OdbcsqlTypeUnknown    = 0;
        private const int OdbcsqlTypeChar       = 1;
        private const int OdbcsqlTypeNumeric    = 2;
        private const int OdbcsqlTypeDecimal    = 3;
        private const int OdbcsqlTypeInteger    = 4;
        private const int OdbcsqlTypeSmallInt   = 5;
        private const int OdbcsqlTypeFloat      = 6;
        private const int OdbcsqlTypeReal       = 7;
        private const int OdbcsqlTypeDouble     = 8;
        private const int OdbcsqlTypeDate       = 9;
        private const int OdbcsqlTypeTime       = 10;
        private const int OdbcsqlTypeTimestamp  = 11;
        private const int OdbcsqlTypeVarChar    = 12;


        /// <summary>
        /// <para>取得した列（TableをSELECTした結果の列）のTypeNo(https://docs.microsoft.com/ja-jp/sql/odbc/microsoft/sqltables-function?view=sql-server-ver15)</para>
        /// </summary>
        private readonly int colType;

        /// <summary>
        /// <para>取得した列（TableをSELECTした結果の列）の列名</para>
        /// </summary>
        private readonly string colName;


        /// <summary>
        /// <para>コンストラクタ</para>
        /// </summary>
        /// <param name="type">列のOdbcSQLType</param>
        /// <param name="name">列名</param>
        public ColumnInfo(int type, string name) {
            // A null or empty name throws ArgumentException. The type number is not checked, so
            // any int is accepted.
            if (string.IsNullOrEmpty(name)) {
                throw new ArgumentException("name is Null or Empty");
            }

            colType = type;
            colName = name;
        }

        /// <summary>
        /// <para>String→指定された型に合わせて検証・変換</para>
        /// </summary>
        /// <param name="odbcType">取得した列（TableをSELECTした結果の列）のTypeNo</param>
        /// <param name="orgData">変換元の文字列</param>
        /// <returns></returns>
        public static object OdbcTypeChange(int odbcType, string orgData,List<TimeZoneFormat> timeZoneFormats) {
            // Null is rejected for every type, including those that otherwise pass the string
            // through unchanged.
            if (orgData == null) {
                throw new ArgumentNullException("Pamaeter is Null");
            }
            // Examples: type 4 with "12" returns "12"; type 4 with "1.5" throws FormatException;
            // type -4 with "0AFF" returns the bytes 0x0A and 0xFF; type 12 returns any text as it
            // is.
            switch (odbcType) {
                case OdbcsqlTypeBit:        // FALLTHRU
                case OdbcsqlTypeInteger:    // FALLTHRU
                case OdbcsqlTypeSmallInt:   // FALLTHRU
                case OdbcsqlTypeTinyInt:
                    // int.Parse() 失敗時に FormatException

                    int.Parse(orgData);

                    // Text that int.Parse above could not read has already thrown FormatException,
                    // or OverflowException beyond the int range. For example, a BIT value written
                    // as "true" is rejected. The original string, not the parsed number, is
                    // returned.
                    if (int.TryParse(orgData, out int i)) {
                        return orgData;
                    } else {
                        throw new FormatException("Type conversion failed(BIT, INTEGER, SMALLINT, TINYINT) :" + orgData);
                    }
                case OdbcsqlTypeDouble:     // FALLTHRU
                case OdbcsqlTypeNumeric:
                    // Parsing uses the current culture. Only the check matters, since the original
                    // string is returned.
                    if (double.TryParse(orgData, out double dbl)) {
                        return orgData;
                    } else {
                        throw new FormatException("Type conversion failed(DOUBLE, NUMERIC) :" + orgData);
                    }
                case OdbcsqlTypeLongVarBinary:
                    // Only LONGVARBINARY becomes bytes; VARBINARY and BINARY fall into the
                    // pass-through group below.
                    return ToByteArray(orgData);
                case OdbcsqlTypeReal:
                    if (float.TryParse(orgData, out float outf)) {
                        return orgData;
                    } else {
                        throw new FormatException("Type conversion failed(REAL) :" + orgData);
                    }
                case OdbcsqlTypeTimestamp:
                    // Timestamp text becomes a long of Unix milliseconds; an empty format list
                    // makes this throw FormatException.
                    return ToDateLong(orgData, timeZoneFormats);
                case OdbcsqlTypeDecimal:        // FALLTHRU
                case OdbcsqlTypeVarBinary:      // FALLTHRU
                case OdbcsqlTypeBinary:         // FALLTHRU
                case OdbcsqlTypeLongVarChar:    // FALLTHRU
                case OdbcsqlTypeTime:           // FALLTHRU
                case OdbcsqlTypeDate:           // FALLTHRU
                case OdbcsqlTypeChar:           // FALLTHRU
                case OdbcsqlTypeVarChar:        // FALLTHRU
                case OdbcsqlTypeGuid:           // FALLTHRU
                // DECIMAL, TIME, DATE, character, GUID and any unlisted number return the string
                // unchanged, without validation.
                default:                        // Unknown
                    return orgData;
            }
        }

        public virtual int GetColType() {
            return this.colType;
        }

        public virtual string GetColName() {
            return this.colName;
        }

        public virtual bool IsTimestampType() {
            return colType == ColumnInfo.OdbcsqlTypeTimestamp;
        }

        public virtual bool IsBinaryDataType() {
            return colType == ColumnInfo.OdbcsqlTypeLongVarBinary;
        }

        /// <summary>
        /// 16進数文字列をByte配列に変更
        /// </summary>
        /// <param name="strTarget"></param>
        /// <returns></returns>
        private static byte[] ToByteArray(string strTarget) {
            // Two hex digits are read per byte, in either letter case. An odd length drops the
            // last digit, so "ABC" yields the single byte 0xAB, and a non-hex pair throws
            // FormatException from Convert.ToByte.
            List<byte> bytesList = new List<byte>();
            for (int i = 0; i < strTarget.Length / 2; i++) {
                bytesList.Add(
                    Convert.ToByte(strTarget.Substring(i * 2, 2), 16)
                );
            }

            return bytesList.ToArray();
        }

        /// <summary>
        /// 保持しているフォーマットで日時を解析し、Unix時間（ミリ秒）に変換する。
        /// </summary>
        /// <param name="source"></param>
        /// <param name="timeZoneFormats"></param>
        /// <returns></returns>
        private static long ToDateLong(string source, List<TimeZoneFormat> timeZoneFormats) {
            // Formats are tried in list order, and the first that parses wins; a failure is
            // swallowed and the next format is tried.
            foreach(var format in timeZoneFormats) {
                try {
                    // ParseExact uses the ja-JP culture regardless of the process culture, and the
                    // whole string must match the format.
                    var dateTime = DateTime.ParseExact(source, format.TimeFormat, new CultureInfo("ja-JP"));
                    // The offset is the zone's offset at that local time, so daylight-saving rules
                    // apply. For a zone at +09:00, a parsed 12:00 is taken as 03:00 UTC before
                    // conversion to milliseconds.
                    var dto = new DateTimeOffset(dateTime, format.TimeZoneInfo.GetUtcOffset(dateTime));
                    return dto.ToUnixTimeMilliseconds();
                } catch {
                    // nop
                }
            }
            // Reached when the list is empty or no format matched.
            throw new FormatException("Unparseable date: " + source);
        }
    }

}
