// Microsoft.VisualBasic.dll の Microsoft.VisualBasic.FileIO.TextFieldParser の代役(スタンドイン)。
// RandomAccessCSV が呼ぶメンバーのみ:区切り文字で分けた項目、引用符で囲んだ項目("" は " 、
// 区切り文字や改行を含められる)、空行は読み飛ばす。
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Microsoft.VisualBasic.FileIO
{
    /// <summary>
    /// テキストファイルの項目の形式
    /// </summary>
    public enum FieldType
    {
        /// <summary>区切り文字で区切られた項目</summary>
        Delimited
    }

    /// <summary>
    /// 区切り文字形式のテキストファイルを1レコードずつ項目の配列として読み込む
    /// </summary>
    public class TextFieldParser : IDisposable
    {
        private StreamReader reader;
        private string[] delimiters = new string[] { };
        private string nextLine;

        /// <summary>
        /// ファイルを指定の文字コードで開く
        /// </summary>
        public TextFieldParser(string path, Encoding defaultEncoding)
        {
            reader = new StreamReader(path, defaultEncoding);
        }

        /// <summary>
        /// 項目の形式
        /// </summary>
        public FieldType TextFieldType { get; set; }

        /// <summary>
        /// 区切り文字を設定する
        /// </summary>
        public void SetDelimiters(params string[] delimiters)
        {
            this.delimiters = delimiters;
        }

        /// <summary>
        /// 空行以外の行が残っていなければ true
        /// </summary>
        public bool EndOfData
        {
            get
            {
                while (nextLine == null || nextLine.Length == 0)
                {
                    nextLine = reader.ReadLine();
                    if (nextLine == null)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// 次のレコードを読み、項目の配列で返す。残りがなければ null
        /// </summary>
        public string[] ReadFields()
        {
            if (EndOfData)
            {
                return null;
            }
            string line = nextLine;
            nextLine = null;
            var fields = new List<string>();
            var field = new StringBuilder();
            int pos = 0;
            while (true)
            {
                if (pos < line.Length && line[pos] == '"')
                {
                    // 引用符の中:"" は "、行末は項目内の改行として次の行へ続く
                    pos++;
                    while (true)
                    {
                        if (pos >= line.Length)
                        {
                            line = reader.ReadLine();
                            if (line == null)
                            {
                                // An unclosed quote throws InvalidDataException in this stub,
                                // unlike the library, which throws MalformedLineException.
                                throw new InvalidDataException("引用符が閉じられていません");
                            }
                            field.Append("\n");
                            pos = 0;
                        }
                        else if (line[pos] != '"')
                        {
                            field.Append(line[pos++]);
                        }
                        else if (pos + 1 < line.Length && line[pos + 1] == '"')
                        {
                            field.Append('"');
                            pos += 2;
                        }
                        else
                        {
                            pos++;
                            break;
                        }
                    }
                }
                int delimiterLength = 0;
                // This stub keeps spaces at the start and end of a field as they are, unlike the
                // library, where TrimWhiteSpace is true by default and trims them.
                while (pos < line.Length && (delimiterLength = DelimiterLength(line, pos)) == 0)
                {
                    field.Append(line[pos++]);
                }
                fields.Add(field.ToString());
                field.Clear();
                if (pos >= line.Length)
                {
                    return fields.ToArray();
                }
                pos += delimiterLength;
            }
        }

        /// <summary>
        /// ファイルを閉じる
        /// </summary>
        public void Dispose()
        {
            reader?.Dispose();
            reader = null;
        }

        /// <summary>
        /// 指定位置から始まる区切り文字の長さ。区切り文字でなければ 0
        /// </summary>
        private int DelimiterLength(string line, int pos)
        {
            foreach (var d in delimiters)
            {
                if (d.Length > 0 && string.CompareOrdinal(line, pos, d, 0, d.Length) == 0)
                {
                    return d.Length;
                }
            }
            return 0;
        }
    }
}
