using System;
using System.Diagnostics;
using System.IO;

namespace DorbeTo.Tests
{
    /// <summary>
    /// 出力フォルダ(bin/)のプログラムを、利用者と同じく mono で起動する。
    /// </summary>
    internal static class Programs
    {
        /// <summary>
        /// 出力フォルダ(リポジトリ直下の bin/)
        /// </summary>
        internal static readonly string BinDir = Path.GetFullPath(Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "..", "..", "bin"));

        /// <summary>
        /// 標準入出力をリダイレクトしてプログラムを起動する。
        /// </summary>
        internal static Process Start(string exe, string arguments = "", string workDir = null)
        {
            var info = new ProcessStartInfo("mono", "--debug \"" + Path.Combine(BinDir, exe) + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = workDir ?? BinDir,
            };
            return Process.Start(info);
        }
    }
}
