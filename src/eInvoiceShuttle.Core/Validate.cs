/*
 * Runs an external Java-based validator on an invoice XML file and turns its outcome into a
 * ValidateResults. DoValidate resolves the Java executable from settings or the JAVA_HOME
 * environment variable, then gets the validator folder from DetectValidatorPath, which uses a
 * configured folder or walks up the parent directories. It then resolves the scenario file and
 * picks a JAR by name. It starts java with the validator folder as working directory, reads both
 * output streams, and decides failure from stderr, the "Acceptable/Rejected" counts in stdout and
 * the exit code. Every failure, including exceptions, comes back as an error result rather than a
 * throw.
 */
using eInvoice.Connector.GnuCash.Data.Gnucash;
using log4net;
using Microsoft.Extensions.Configuration;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace eInvoiceShuttle.Core
{
	public static class Validate
	{

		/// <summary>
		/// Represents the result of a validation operation.
		/// </summary>
		/// <remarks>
		/// Instances of this class encapsulate whether validation succeeded, error messages
		/// when validation failed, and paths to validator-generated reports.
		/// Use the factory methods Validate.ValidateResults.CreateError and Validate.ValidateResults.CreateSuccess to create instances.
		/// </remarks>
		public class ValidateResults
		{
			/// <summary>
			/// Gets a value indicating whether validation succeeded.
			/// If true the validation completed without errors; ErrorMsg will be null and
			/// ReportHtml/ReportXml contain the expected paths of validator-generated reports.
			/// </summary>
			public bool Success { get; private set; }

			/// <summary>
			/// Gets an error message describing why validation failed, or null when Success == true.
			/// Consumers should check Success and/or ErrorMsg when deciding follow-up actions.
			/// </summary>
			public string ErrorMsg { get; private set; }

			/// <summary>
			/// Gets the file path to the HTML validation report.
			/// Returns null when validation failed.
			/// </summary>
			public string ReportHtml { get; private set; }

			/// <summary>
			/// Gets the file path to the XML validation report.
			/// Returns null when validation failed.
			/// </summary>
			public string ReportXml { get; private set; }

			/// <summary>
			/// Error results keep ReportHtml and ReportXml null.
			/// </summary>
			internal static ValidateResults CreateError(string errorMsg)
			{
				return new ValidateResults() { Success = false, ErrorMsg = errorMsg };
			}

			internal static ValidateResults CreateSuccess(string reportHtml, string reportXml)
			{
				return new ValidateResults() { Success = true, ReportHtml = reportHtml, ReportXml = reportXml };
			}
		}

		/// <summary>
		/// Values are powers of two so they combine, e.g. 3 is CreateHtmlReport together with
		/// XRechnung.
		/// </summary>
		[Flags]
		public enum ValidateOptions
		{
			None = 0,
			CreateHtmlReport = 1,
			XRechnung = 2,
		}

		/// <summary>
		/// Validates an invoice XML file using a Java-based validator tool, 
		/// automatically detecting the Validator folder by scanning parent directories.
		/// </summary>
		public static ValidateResults DoValidate(ILog log, IConfiguration config, Invoice invoice, string xmlFile,
			string resultPath, ValidateOptions opts)
		{
			string id = invoice.InvoiceId;
			log.Info($"Nr:{id}: Starting DoValidate()");
			log.Debug($"Nr:{id}: Parameters -> xmlFile: {xmlFile}, resultPath: {resultPath}, options: {opts}");

			try
			{
				// ----------------------------------------------
				// STEP 1 – Validate Java configuration
				// ----------------------------------------------
				var javaHomeValue = config.GetValue<string>("eInvoiceShuttle.Core:Validation:JavaHome");
				// Environment variables in the setting are expanded, so a value written with a
				// %VAR% reference resolves to that variable's content.
				var javaHome = string.IsNullOrEmpty(javaHomeValue) ? null : Environment.ExpandEnvironmentVariables(javaHomeValue);
				if (string.IsNullOrEmpty(javaHome))
				{
					log.Debug($"Nr:{id}: JAVA_HOME not set in application settings, checking system environment variable...");
					javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
				}

				if (string.IsNullOrEmpty(javaHome))
				{
					var error = $"Nr:{id}: JAVA_HOME not configured. Validation cannot continue. If not installed, install Java or remove validation options.";
					log.Error(error);
					return ValidateResults.CreateError(error);
				}

				// On Windows the executable is java.exe, elsewhere java, always under the bin
				// folder of the Java home.
				var javaExe = Path.Combine(javaHome, "bin", OperatingSystem.IsWindows() ? "java.exe" : "java");
				log.Debug($"Nr:{id}: Resolved Java executable path: {javaExe}");
				if (!File.Exists(javaExe))
				{
					var error = $"Nr:{id}: java.exe not found at path: {javaExe}. If not installed, install Java or remove validation options.";
					log.Error(error);
					return ValidateResults.CreateError(error);
				}

				// ----------------------------------------------
				// STEP 2 – Load validation configuration
				// ----------------------------------------------
				var javaOptions = config.GetValue<string>("eInvoiceShuttle.Core:Validation:JavaOptions") ?? string.Empty;
				var validatorJarMask = config.GetValue<string>("eInvoiceShuttle.Core:Validation:ValidatorJarMask");
				var validatorExtOptions = config.GetValue<string>("eInvoiceShuttle.Core:Validation:ValidatorExtOptions") ?? string.Empty;
				var validatorResultsPath = config.GetValue<string>("eInvoiceShuttle.Core:Validation:ValidatorResultsPath");
				var validatorScenarioFile = config.GetValue<string>("eInvoiceShuttle.Core:Validation:ValidatorScenarioFile");

				// ----------------------------------------------
				// STEP 3 – Auto-detect Validator folder
				// ----------------------------------------------
				var validatorDir = DetectValidatorPath(log, config);
				log.Debug($"Nr:{id}: Validator path: {validatorDir}");
				// Both paths are made absolute against this process's current directory, because
				// the child process runs in the validator folder and would otherwise resolve
				// relative paths against it.
				resultPath = Path.GetFullPath(resultPath);
				xmlFile = Path.GetFullPath(xmlFile);
				if (string.IsNullOrEmpty(validatorDir))
				{
					log.Error($"Nr:{id}: Validator folder not found.");
					return ValidateResults.CreateError($"Nr:{id}: Validator folder not found. Please configure ValidatorPath or place a 'Validator' folder in a parent directory.");
				}

				// Without a scenario file or JAR mask the command line cannot be built, so this is
				// an error rather than a default.
				if (string.IsNullOrEmpty(validatorScenarioFile) || string.IsNullOrEmpty(validatorJarMask))
				{
					return ValidateResults.CreateError($"Nr:{id}: Validator scenario file and JAR mask must be configured.");
				}

				if (string.IsNullOrEmpty(validatorResultsPath))
				{
					validatorResultsPath = resultPath;
					log.Debug($"Nr:{id}: Validator result path not configured, using default: {validatorResultsPath}");
				}

				// The scenario setting is first tried as given, relative to the current directory;
				// only if missing is it looked up inside the validator folder.
				if (!File.Exists(validatorScenarioFile))
				{
					var localScenario = Path.Combine(validatorDir, validatorScenarioFile);
					log.Debug($"Nr:{id}: Validator scenario file not found in settings, trying local path: {localScenario}");
					if (!File.Exists(localScenario))
					{
						log.Error($"Nr:{id}: Validator scenario file not found: {localScenario}");
						return ValidateResults.CreateError($"Nr:{id}: Validator scenario file '{localScenario}' not found.");
					}
					else
					{
						validatorScenarioFile = Path.GetFullPath(localScenario);
					}
				}
				log.Debug($"Nr:{id}: Using validator scenario file: {validatorScenarioFile}");

				// ----------------------------------------------
				// STEP 4 – Locate Validator JAR file
				// ----------------------------------------------
				var jarFiles = Directory.GetFiles(validatorDir, validatorJarMask);
				// Names are sorted and the one that sorts last is taken, e.g. of app-1.4.jar and
				// app-1.5.jar the second is chosen.
				Array.Sort(jarFiles);
				if (jarFiles.Length == 0)
				{
					log.Error($"Nr:{id}: Validator JAR file not found in path: {validatorDir}");
					return ValidateResults.CreateError($"Nr:{id}: Validator jar '{validatorJarMask}' not found in '{validatorDir}'.");
				}

				string validatorJar = jarFiles[jarFiles.Length - 1]; // latest JAR
				log.Debug($"Nr:{id}: Using validator JAR: {validatorJar}");

				// ----------------------------------------------
				// STEP 5 – Determine output & report paths
				// ----------------------------------------------
				var reportFile = Path.GetFullPath(
					Path.Combine(validatorResultsPath,
								 Path.GetFileNameWithoutExtension(xmlFile) + "-report.html"), validatorDir); // where the validator, run in its folder, writes it

				// A relative results path is resolved against the validator folder, where the
				// process runs; e.g. results path "out" and xmlFile "inv.xml" give
				// "<validatorDir>/out/inv-report.html".
				log.Debug($"Nr:{id}: Report output path resolved: {reportFile}");

				string validatorOptions = string.Empty;
				// HasFlag tests the bit, so the option is added whether or not other flags are
				// also set.
				if (opts.HasFlag(ValidateOptions.CreateHtmlReport))
				{
					validatorOptions += " -h";
					log.Debug($"Nr:{id}: HTML report generation enabled.");
				}

				// ----------------------------------------------
				// STEP 6 – Execute validation process
				// ----------------------------------------------
				log.Info($"Nr:{id}: Launching Java-based validator process...");
				var stopwatch = Stopwatch.StartNew();

				var psi = new ProcessStartInfo
				{
					RedirectStandardOutput = true,
					RedirectStandardError = true,
					FileName = javaExe,
					Arguments = $"{javaOptions} -jar \"{validatorJar}\" -s \"{validatorScenarioFile}\" {validatorExtOptions} \"{xmlFile}\" -o \"{validatorResultsPath}\" {validatorOptions}",
					CreateNoWindow = true,
					ErrorDialog = false,
					UseShellExecute = false,
					WorkingDirectory = validatorDir,
					WindowStyle = ProcessWindowStyle.Hidden
				};

				log.Debug($"Nr:{id}: ProcessStartInfo arguments: {psi.Arguments}");

				using (var process = Process.Start(psi))
				{
					if (process == null)
					{
						log.Error($"Nr:{id}: Failed to start Java process for validation.");
						return ValidateResults.CreateError($"Nr:{id}: Failed to start Java process for validation.");
					}

					// stderr is drained asynchronously while stdout is read to its end, so a full
					// buffer on either pipe cannot block the child while this side waits on the
					// other.
					var stderrTask = process.StandardError.ReadToEndAsync();
					var stdout = process.StandardOutput.ReadToEnd();
					process.WaitForExit();
					stopwatch.Stop();
					var detailsMsg = $"Nr:{id}: Validation of '{xmlFile}' completed in {stopwatch.ElapsedMilliseconds} ms (ExitCode: {process.ExitCode}).";
					log.Info(detailsMsg);

					// ----------------------------------------------
					// STEP 7 – Parse validator output
					// ----------------------------------------------
					var stderr = stderrTask.Result;

					// Any non-blank stderr output counts as failure, even when the exit code is 0.
					if (!string.IsNullOrWhiteSpace(stderr))
					{
						log.Error($"Nr:{id}: Validator stderr: {stderr}");
						Console.WriteLine(stderr);
						return ValidateResults.CreateError($"Nr:{id}: Validation Command line error: {stderr}");
					}
					else if (!string.IsNullOrWhiteSpace(stdout))
					{
						log.Debug($"Nr:{id}: Validator stdout: {stdout}");
					}

					// The validator writes result counts into output
					var pattern = @"Acceptable:\s*(\d+)\s*Rejected:\s*(\d+)";
					// e.g. stdout containing "Acceptable: 1 Rejected: 0" gives accepted 1 and
					// rejected 0, which passes when the exit code is 0.
					var match = Regex.Match(stdout, pattern);

					if (match.Success)
					{
						var accepted = int.Parse(match.Groups[1].Value);
						var rejected = int.Parse(match.Groups[2].Value);
						log.Debug($"Nr:{id}: Validator results: Acceptable={accepted}, Rejected={rejected}");

						// Only a positive exit code counts as failure here, alongside any rejected
						// count.
						if (rejected > 0 || process.ExitCode > 0)
						{
							log.Warn($"Nr:{id}: Validation result indicates rejection. Check report for details.");
							Console.WriteLine(stdout);
							return ValidateResults.CreateError($"Nr:{id}: Validation failed! Check report.");
						}
					}
					else if (process.ExitCode > 0)
					{
						log.Warn($"Nr:{id}: Validation failed without standard match output. Exit code > 0.");
						Console.WriteLine(stdout);
						return ValidateResults.CreateError($"Nr:{id}: Validation failed! Check report.");
					}
				}

				log.Info($"Nr:{id}: Validation completed successfully, returning success result.");
				// The XML report path is derived from the HTML one, e.g. inv-report.html becomes
				// inv-report.xml; neither file is checked for existence.
				return ValidateResults.CreateSuccess(reportFile, Path.ChangeExtension(reportFile, ".xml"));
			}
			catch (Exception ex)
			{
				log.Error($"Nr:{id}: Exception during validation: {ex}");
				return ValidateResults.CreateError($"Nr:{id}: Exception during validation: {ex.Message}");
			}
			finally
			{
				log.Debug($"Nr:{id}: Exiting DoValidate()");
			}
		}

		/// <summary>
		/// Detects the 'Validator' folder by walking up parent directories from the application's base directory.
		/// </summary>
		private static string? DetectValidatorPath(ILog log, IConfiguration config)
		{
			try
			{
				// A configured folder is used only if it exists; otherwise the search falls
				// through to the parent walk.
				var configuredPath = config.GetValue<string>("eInvoiceShuttle.Core:Validation:ValidatorPath");
				if (!string.IsNullOrEmpty(configuredPath) && Directory.Exists(configuredPath))
				{
					log.Info($"Validator path found in settings: {configuredPath}");
					return Path.GetFullPath(configuredPath);
				}

				// Start from the executable’s directory and search upwards
				var currentDir = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetEntryAssembly()?.Location ?? AppContext.BaseDirectory)
												 ?? AppContext.BaseDirectory);
				// The walk checks each directory for a "Validator" subfolder and stops at the
				// root, where Parent is null.
				while (currentDir != null)
				{
					var validatorPath = Path.Combine(currentDir.FullName, "Validator");
					log.Debug($"Checking for Validator folder in: {validatorPath}");

					if (Directory.Exists(validatorPath))
					{
						log.Info($"Validator folder detected: {validatorPath}");
						return validatorPath;
					}

					currentDir = currentDir.Parent;
				}

				log.Warn("Validator folder not found in any parent directories.");
				return null;
			}
			catch (Exception ex)
			{
				log.Error($"Error while detecting validator path: {ex.Message}");
				return null;
			}
			finally
			{
				log.Debug("Exiting DetectValidatorPath()");
			}
		}

	}
}
