/*
 * Loads a comma-separated file into a disk-backed row store so that rows can be read and rewritten
 * by index. Initialize creates an UpdateManager in the work directory. It then parses the file
 * with either TextFieldParser or a character scanner, depending on combineBlankLines. The first
 * record becomes the header, and each later record is cut or padded to the header width and
 * registered under a zero-based row index. GetData and SetData go through the same UpdateManager,
 * so Initialize must run before them, and Dispose closes that manager's temporary file.
 */
using System.Collections.Generic;
using Microsoft.VisualBasic.FileIO;
using System.IO;
using System.Text;

namespace DataList.Csv
{
    public class RandomAccessCSV : System.IDisposable
    {
        /// <summary>
        /// Maximum field length in characters, checked only when isVariableLimit is true. A longer
        /// field stops loading and makes Initialize return true.
        /// </summary>
        private const int LimitStringLength = 1024;

        private string csvFilePath;
        private string encoding;
        private string csvWorkDirPath;
        private bool combineBlankLines;

        /// <summary>
        /// Count of data rows registered so far. While loading, it is also the index given to the
        /// next row, so the first data row is index 0.
        /// </summary>
        private int lineCount = 0;
        /// <summary>
        /// Starts as an empty array, so GetHeader returns a zero-length array before Initialize has
        /// read a header.
        /// </summary>
        private string[] headers = new string[] { };

        private UpdateManager updateManager;

        /// <summary>
        /// Only stores the settings. Nothing is opened, read or created until Initialize runs.
        /// </summary>
        public RandomAccessCSV(string csvFilePath, string encoding, string csvWorkDirPath, bool combineBlankLines = true)
        {
            this.csvFilePath = csvFilePath;
            this.encoding = encoding;
            this.csvWorkDirPath = csvWorkDirPath;
            this.combineBlankLines = combineBlankLines;
        }

        /// ファイルを開きヘッダ、データ行を設定
        public bool Initialize(bool isVariableLimit)
        {
            // Each call creates a new UpdateManager with a new temporary file and resets the
            // count. Rows stored by an earlier call can no longer be reached through this object.
            updateManager = new UpdateManager(csvWorkDirPath);
            lineCount = 0;
            
            // Both readers return true when isVariableLimit is set and a field exceeds
            // LimitStringLength. Rows registered before that field stay stored and counted by
            // GetSize, and false means the whole file was read.
            if(combineBlankLines)
            {
                return ReadCsvTextFieldParser(isVariableLimit);
            }

            return ReadCsv(isVariableLimit);
        }

        /// ヘッダを返す
        public string[] GetHeader()
        {
            return headers;
        }

        /// データ行数を返す
        public int GetSize()
        {
            return lineCount;
        }

        /// 指定データ行の加工したデータを返す
        public string[] GetData(int rowIndex)
        {
            // Returns null for an index that was never registered, meaning anything outside 0 to
            // GetSize()-1.
            return updateManager.PeekUpdateItem(rowIndex);
        }

        /// 指定データ行のデータを加工し、加工したデータを保持する
        public string[] SetData(int rowIndex, string[] data)
        {
            // Merges field by field: a null entry keeps the stored value and a non-null entry
            // replaces it. For example, stored {"a","b","c"} with data {null,"x",null} gives
            // {"a","x","c"}. The result has the stored row's length, so data must not be longer
            // than it, and an unregistered rowIndex makes orgData null.
            var orgData = updateManager.PeekUpdateItem(rowIndex);
            var updateData = new string[orgData.Length];
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] != null)
                {
                    updateData[i] = data[i];
                }
                else
                {
                    updateData[i] = orgData[i];
                }
            }
            // The merged row is appended to the work file as a new copy. The bytes of the previous
            // version count toward UpdateManager's fragmentation total.
            updateManager.RegistUpdateItem(rowIndex, updateData);
            return updateData;
        }

        public void Dispose()
        {
            // The null-conditional call lets Dispose run before Initialize or more than once.
            updateManager?.Dispose();
            updateManager = null;
        }

        /// <summary>
        /// Turns every line break inside a field into CRLF: "a\nb", "a\rb" and "a\r\nb" all end as
        /// "a\r\nb". Null is returned unchanged.
        /// </summary>
        private string ReplaceReturnCode(string value)
        {
            var replaceText = value;
            if (value != null)
            {
                if (value.Contains("\n") || value.Contains("\r"))
                {
                    // CRLF is first collapsed to LF. Without this, the next replacement would turn
                    // "\r\n" into "\n\n" and the field would end up with two breaks.
                    if (value.Contains("\r\n"))
                    {
                        replaceText = replaceText?.Replace("\r\n", "\n");
                    }
                    replaceText = replaceText?.Replace("\r", "\n");
                    replaceText = replaceText?.Replace("\n", "\r\n");
                }
            }

            return replaceText;
        }
        /// <summary>
        /// Reads records with TextFieldParser, with the comma as the only delimiter, so quoted
        /// fields and line breaks inside quotes are handled by the parser.
        /// </summary>
        private bool ReadCsvTextFieldParser(bool isVariableLimit)
        {
            using (var parser = new TextFieldParser(csvFilePath, Encoding.GetEncoding(encoding)))
            {
                parser.TextFieldType = FieldType.Delimited;
                parser.SetDelimiters(new string[] { "," });

                bool isHeader = true;
                while (!parser.EndOfData)
                {
                    string[] row = parser.ReadFields();

                    if (isHeader)
                    {
                        if (row == null && row.Length == 0)
                        {
                            break;
                        }

                        //TextFieldParserは行がなくなると""が出力されるので、null・空文字列
                        //をチェックし、nullまたは空文字列になった時に取り込みを終了する
                        var newValue = new List<string>();
                        // The header ends at the first null or empty name. For example,
                        // "id,name,,note" gives header {"id","name"}, and the columns after the
                        // gap are dropped from every data row too.
                        foreach (var s in row)
                        {
                            if (string.IsNullOrEmpty(s))
                            {
                                break;
                            }
                            newValue.Add(s);
                        }

                        headers = newValue.ToArray();
                        isHeader = false;
                        continue;
                    }

                    // Every row is forced to the header width: extra fields are discarded and
                    // missing ones become empty strings. With a three-column header, row {"1","x"}
                    // becomes {"1","x",""}.
                    var newrow = new string[headers.Length];
                    for (int i = 0; i < headers.Length; i++)
                    {
                        if (row.Length > i)
                        {
                            string value = ReplaceReturnCode(row[i]);
                            if (isVariableLimit && value.Length > LimitStringLength)
                            {
                                // The current row is not registered and later rows are not read,
                                // so the store holds only the rows before the long field.
                                return true;
                            }
                            newrow[i] = value;
                        }
                        else
                        {
                            newrow[i] = string.Empty;
                        }
                    }
                    
                    updateManager.RegistUpdateItem(lineCount, newrow);
                    lineCount++;

                }
            }
            return false;
        }

        /// <summary>
        /// Hand-written parser. A comma outside quotes ends a field, a quote toggles the quoted
        /// state, and a doubled quote inside a quoted field yields one quote, so "a""b" gives a"b.
        /// All records are collected first, and the same header and width rules as
        /// ReadCsvTextFieldParser are applied afterwards. A blank line becomes a record with one
        /// empty field, which the width rule turns into a row of empty strings.
        /// </summary>
        private bool ReadCsv(bool isVariableLimit)
        {
            using (StreamReader reader = new StreamReader(csvFilePath, Encoding.GetEncoding(encoding)))
            {

                // These variables persist across ReadLine calls, so a quoted field can continue
                // over several physical lines.
                var isWithin = false;
                var splitList = new List<string>();
                var splitListArray = new List<string[]>();
                var work = new StringBuilder();

                while (!reader.EndOfStream)
                {
                    var s = reader.ReadLine();

                    char? prechar = null;
                    foreach (var c in s.ToCharArray())
                    {
                        if (c == ',' && !isWithin)
                        {
                            splitList.Add(work.ToString());
                            work.Clear();
                            prechar = null;
                        }
                        else if (c == ',' && isWithin)
                        {
                            work.Append(c);
                            continue;
                        }
                        else if (c == '"')
                        {
                            if (prechar == '"')
                            {
                                work.Append(c);
                                prechar = null;
                            }
                            if (isWithin)
                            {
                                prechar = c;
                            }
                            isWithin = !isWithin;
                        }
                        else
                        {
                            work.Append(c);
                        }
                    }

                    // A line that ends outside quotes closes the record. Inside quotes, the record
                    // stays open and the next line is appended to the same field.
                    if (!isWithin)
                    {
                        splitList.Add(work.ToString());
                        splitListArray.Add(splitList.ToArray());
                        work.Clear();
                        splitList.Clear();
                    }
                    else
                    {
                        // Puts back as "\n" the line break that ReadLine consumed.
                        // ReplaceReturnCode later turns it into "\r\n".
                        work.Append("\n");
                        prechar = '\n';
                    }
                }

                // Reaching the end of the file with a quote still open throws, and no rows are
                // registered.
                if (isWithin)
                {
                    throw new System.Exception("File data not exist...");
                }

                var isHeader = true;
                foreach (var line in splitListArray)
                {
                    if (isHeader)
                    {
                        if (line == null && line.Length == 0)
                        {
                            break;
                        }

                        //TextFieldParserは行がなくなると""が出力されるので、null・空文字列
                        //をチェックし、nullまたは空文字列になった時に取り込みを終了する
                        var newValue = new List<string>();
                        foreach (var s in line)
                        {
                            if (string.IsNullOrEmpty(s))
                            {
                                break;
                            }
                            newValue.Add(s);
                        }

                        headers = newValue.ToArray();
                        isHeader = false;
                        continue;
                    }

                    // Same width rule as the parser path: fields beyond the header are dropped and
                    // missing ones become empty strings.
                    var newrow = new string[headers.Length];
                    for (int i = 0; i < headers.Length; i++)
                    {
                        if (line.Length > i)
                        {
                            string value = ReplaceReturnCode(line[i]);
                            if (isVariableLimit && value.Length > LimitStringLength)
                            {
                                // Stops at the first over-long field. Rows before it are already
                                // registered and lineCount counts only those.
                                return true;
                            }
                            newrow[i] = value;
                        }
                        else
                        {
                            newrow[i] = string.Empty;
                        }
                    }

                    updateManager.RegistUpdateItem(lineCount, newrow);
                    lineCount++;
                }
            }
            return false;
        }

    }
}
