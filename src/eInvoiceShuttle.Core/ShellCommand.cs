/*
 * Describes an external program call and runs it, writing its standard output and standard error
 * line by line into two log files in the working directory, named after uniqueId. CallProcess
 * waits for the exit and reports success only when the exit code equals ExitCodeOnSuccess. A wrong
 * exit code or any exception gives a failure result that carries the accumulated command-line
 * text. The writers are closed in every case, and the log files are deleted only after a matching
 * exit code when RemoveLogFilesOnSuccess is set.
 */
using eInvoice.Abstractions.Interfaces;
using System.Diagnostics;
using System.Text;
using log4net;
namespace eInvoiceShuttle.Core
{
    public record ShellCommand
    {
        /// <summary>
        /// for example, FOP executable batch file; if empty, assume in PATH
        /// </summary>
        public string ExePath { get; set; } = string.Empty;
        /// <summary>
        /// Joined to ExePath with Path.Combine when ExePath is set, otherwise used as given.
        /// </summary>
        public string Cmd { get; set; } = string.Empty;

        /// <summary>
        /// like "--input=fop.xml --output=fop.log"
        /// </summary>
        public string Args { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to 0; any other exit code makes the run a failure.
        /// </summary>
        public int ExitCodeOnSuccess { get; set; }

        public bool RemoveLogFilesOnSuccess { get; set; }
        public string TempfileExtension { get; set; } = string.Empty;
        public bool RunTwice { get; set; } = false;
        /// <summary>
        /// Used only for log text; the process receives FileName and Arguments separately.
        /// </summary>
        private string GetFullCommand(string executablePath) => $"{executablePath} {Args}";


        public Result<int> CallProcess(ILog? log, string workingDirectory, string uniqueId)
        {
            const bool redirectStdout = true;
            const bool redirectStderr = true;
            var log_builder = new StringBuilder();
            StreamWriter? stdoutWriter = null;
            StreamWriter? stderrWriter = null;
            var normalExitCode = false;
            // Both paths are fixed before anything runs so that the finally block can delete them.
            // Reusing a uniqueId in the same directory overwrites earlier logs, because append is
            // false.
            string stdoutLogFilePath = Path.Combine(workingDirectory, uniqueId + ".log");
            string stderrLogFilePath = Path.Combine(workingDirectory, uniqueId + "_err.log");
            try
            {
                var pathToApp = string.IsNullOrEmpty(ExePath) ? Cmd : Path.Combine(ExePath, Cmd);
                if (redirectStderr)
                {
                    // prepare error log file
                    stderrWriter = new StreamWriter(stderrLogFilePath, append: false);
                }

                if (redirectStdout)
                {
                    // prepare log file
                    stdoutWriter = new StreamWriter(stdoutLogFilePath, append: false);
                }

                var startInfo = new ProcessStartInfo
                {
                    FileName = pathToApp,
                    Arguments = Args,
                    UseShellExecute = false,
                    CreateNoWindow = false,
                    RedirectStandardError = redirectStderr // always redirect stderr
                };


                if (!string.IsNullOrEmpty(workingDirectory))
                {
                    startInfo.WorkingDirectory = workingDirectory;
                }

                log_builder.Append($"Command Line: {GetFullCommand(pathToApp)} in {workingDirectory}");

                if (redirectStdout)
                {
                    startInfo.RedirectStandardOutput = true;
                    startInfo.StandardOutputEncoding = Encoding.UTF8; // keep UTF-8
                    log_builder.Append($" with output redirected to {stdoutLogFilePath}");
                }
                if (redirectStderr)
                {
                    startInfo.RedirectStandardError = true;
                    startInfo.StandardErrorEncoding = Encoding.UTF8; // keep UTF-8
                    log_builder.Append($" with error output redirected to {stderrLogFilePath}; ");
                }

                var process = new Process { StartInfo = startInfo };
                using (process)
                {
                    if (redirectStdout)
                    {
                        // Handlers run on other threads as lines arrive; each line comes without
                        // its newline, which WriteLine restores.
                        process.OutputDataReceived += (sender, e) =>
                        {
                            if (e.Data != null)
                            {
                                stdoutWriter?.WriteLine(e.Data);
                            }
                        };
                    }
                    if (redirectStderr)
                    {
                        process.ErrorDataReceived += (sender, e) =>
                        {
                            if (e.Data != null)
                            {
                                stderrWriter?.WriteLine(e.Data);
                            }
                        };
                    }

                    // A missing executable throws from Start itself; both that and this exception
                    // end in the catch below.
                    if (!process.Start())
                        throw new InvalidOperationException($"Failed to start process '{pathToApp}'");

                    // Asynchronous reading can only begin after Start, and it must begin or the
                    // handlers never fire.
                    if (redirectStdout)
                    {
                        // only start if we redirect stdout
                        process.BeginOutputReadLine();
                    }
                    if (redirectStderr)
                    {
                        // init async read for stderr
                        process.BeginErrorReadLine();
                    }

                    // Blocks with no timeout. With asynchronous reads, this overload also waits
                    // until redirected output has reached the handlers, so the writers hold every
                    // line before they are closed.
                    process.WaitForExit();

                    var exitCode = process.ExitCode;

                    log_builder.Append($"Exit code: {exitCode}").AppendLine();
                    if (exitCode != this.ExitCodeOnSuccess)
                    {
                        // On this path nothing is written to log; the failure message carries the
                        // text instead.
                        return Result<int>.Failure($"Unexpected exit code {exitCode} expecting {ExitCodeOnSuccess}! Check log files for details!\r\n{log_builder}");
                    }

                    if (log != null)
                    {
                        log.Info(log_builder.ToString());
                    }

                    // Set only after a matching exit code, so failed runs keep their log files for
                    // inspection.
                    normalExitCode = true;
                    return Result<int>.Success(exitCode);
                }
            }
            catch (Exception ex)
            {
                return Result<int>.Failure($"{log_builder} Error: {ex.Message}");
            }
            finally
            {
                // close log file
                stdoutWriter?.Dispose();
                stderrWriter?.Dispose();
                // Delete errors are logged as warnings and not rethrown, so cleanup cannot turn a
                // success into a failure.
                if (normalExitCode && RemoveLogFilesOnSuccess)
                {
                    if (stdoutWriter != null)
                    {
                        try
                        {
                            File.Delete(stdoutLogFilePath);
                        }
                        catch (Exception ex)
                        {
                            if (log != null) log.Warn($"Failed to delete stdout file: {stdoutLogFilePath}; {ex.Message}");
                        }
                    }
                    if (stderrWriter != null)
                    {
                        try
                        {
                            File.Delete(stderrLogFilePath);
                        }
                        catch (Exception ex)
                        {
                            if (log != null) log.Warn($"Failed to delete stderr file: {stderrLogFilePath}; {ex.Message}");
                        }
                    }

                }
            }

        }
    }
}
