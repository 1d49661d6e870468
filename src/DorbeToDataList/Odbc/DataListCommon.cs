/*
 * Maps a CommandEnum to its command ID by the enum's integer value: value 2 gives 514, and values
 * outside 0–6 throw IndexOutOfRangeException.
 */
using DataList;
using VariableCommonLib;

namespace DataList.Odbc {
    public static class CommandEnumExt {

        /// <summary>
        /// 通信で使用するコマンドIDを返す
        /// </summary>
        public static int GetId(this CommandEnum commandEnum) {
            int[] ids = { 257, 513, 514, 515, 516, 517, 769 };
            return ids[(int)commandEnum];
        }
    }
}
