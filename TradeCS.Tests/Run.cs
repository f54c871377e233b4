using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace TradeCS.Tests
{
    /// <summary>
    /// Runs a built program as its users do: a process fed lines on standard input, whose output
    /// lines are awaited in order, each within a bound.
    /// </summary>
    sealed class Run : IDisposable
    {
        static readonly TimeSpan Bound = TimeSpan.FromSeconds(30);
        readonly Process process = new Process();
        readonly List<string> lines = new List<string>();
        int next;

        public Run(string program, string quotes = null, params string[] args)
        {
            // This assembly sits in TradeCS.Tests/bin/<configuration>/net10.0, the program in
            // <program>/bin/<configuration>/net10.0.
            var here = new DirectoryInfo(AppContext.BaseDirectory);
            var info = process.StartInfo;
            info.FileName = "dotnet";
            info.ArgumentList.Add(Path.Combine(here.Parent.Parent.Parent.Parent.FullName, program, "bin",
                here.Parent.Name, here.Name, program + ".dll"));
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            if (quotes != null)
            {
                info.Environment["TRADE_QUOTES"] = Path.GetTempFileName();
                File.WriteAllText(info.Environment["TRADE_QUOTES"], quotes);
            }
            info.RedirectStandardInput = info.RedirectStandardOutput = info.RedirectStandardError = true;
            info.StandardInputEncoding = new UTF8Encoding(false);
            info.StandardOutputEncoding = info.StandardErrorEncoding = Encoding.UTF8;
            process.OutputDataReceived += Add;
            process.ErrorDataReceived += Add;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        void Add(object sender, DataReceivedEventArgs e)
        {
            lock (lines)
            {
                if (e.Data != null)
                    lines.Add(e.Data);
                Monitor.PulseAll(lines);
            }
        }

        public void Send(params string[] input)
        {
            foreach (var line in input)
                process.StandardInput.WriteLine(line);
            process.StandardInput.Flush();
        }

        public string Expect(string text) => Expect(line => line.Contains(text), text);

        /// <summary>
        /// Waits for the first output line after the last one expected that matches, and returns it.
        /// </summary>
        public string Expect(Func<string, bool> match, string what = "a matching line")
        {
            var deadline = DateTime.UtcNow + Bound;
            lock (lines)
            {
                for (; ; )
                {
                    for (; next < lines.Count; ++next)
                    {
                        if (match(lines[next]))
                            return lines[next++];
                    }
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(lines, left))
                        Assert.Fail($"No line with {what} within {Bound}; output:\n{string.Join("\n", lines)}");
                }
            }
        }

        /// <summary>
        /// Ends the input, waits for the program to exit and returns its exit code.
        /// </summary>
        public int Finish()
        {
            process.StandardInput.Close();
            Assert.True(process.WaitForExit(Bound), "The program did not exit.");
            process.WaitForExit();
            return process.ExitCode;
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill(true);
            process.Dispose();
        }
    }
}
