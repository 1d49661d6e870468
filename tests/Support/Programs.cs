/*
 * Starts the built programs in the repository's bin folder under mono, with stdin, stdout and
 * stderr all redirected. Start returns the running process for the caller to drive. Run builds on
 * Start to feed stdin, collect both outputs and return the exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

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
        /// 標準入出力をリダイレクトしてプログラムを起動する。user があれば利用者名(USER)をそれにする。
        /// mono: 起動する mono(別名の写しで、プロセス名を変えるため)
        /// </summary>
        internal static Process Start(string exe, string arguments = "", string workDir = null, string user = null, string mono = "mono")
        {
            // --debug makes mono include line numbers in stack traces; the exe path is quoted and
            // the arguments are appended as given.
            var info = new ProcessStartInfo(mono, "--debug \"" + Path.Combine(BinDir, exe) + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = workDir ?? BinDir,
            };
            // Only USER is overridden; the rest of the environment is inherited.
            if (user != null)
            {
                info.EnvironmentVariables["USER"] = user;
            }
            return Process.Start(info);
        }

        /// <summary>
        /// 標準入力に stdin を書いて閉じ、終了を待って終了コードを返す(60秒で終わらなければ失敗)。
        /// </summary>
        internal static int Run(string exe, string arguments, byte[] stdin, out byte[] stdout, out string stderr, string workDir = null)
        {
            using (var process = Start(exe, arguments, workDir))
            {
                try
                {
                    var output = new MemoryStream();
                    // Both outputs are drained from the start, so a child that fills a pipe is not
                    // blocked while the test writes stdin or waits.
                    var outputDone = process.StandardOutput.BaseStream.CopyToAsync(output);
                    var error = process.StandardError.ReadToEndAsync();
                    if (stdin != null)
                    {
                        process.StandardInput.BaseStream.Write(stdin, 0, stdin.Length);
                    }
                    // Closing stdin marks the end of input; a program reading to the end would
                    // otherwise wait forever.
                    process.StandardInput.Close();
                    Assert.True(process.WaitForExit(60000), exe + " did not exit");
                    // Waits for the copy to finish so stdout holds all the output.
                    outputDone.Wait();
                    stdout = output.ToArray();
                    stderr = error.Result;
                    return process.ExitCode;
                }
                finally
                {
                    // Kills a child still running after the exit-wait assertion fails.
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                }
            }
        }
    }
}
