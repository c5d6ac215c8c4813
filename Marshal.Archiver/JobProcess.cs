/*
 * Runs one configured job as a sequence of steps. Each step exports a cached model to a file or an
 * in-memory string, optionally runs import rules, and can run external pre- and post-processor
 * programs around the export. Job parameters are substituted into filters, headers and
 * post-processor arguments as param(name) tokens, and argument values are quoted for a command
 * line. Progress from the export and the child processes goes to an optional callback with an
 * increasing message index, which becomes -1 after a failed send and then suppresses all later
 * messages. Execute returns a JobResult whose OK is true only when no message was recorded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Marshal.Archiver.Database;
using Marshal.Archiver.Database.Config;
using Marshal.Exporting;
using Marshal.Exporting.Statistics;
using Marshal.Importing;
using Marshal.Model;
using Marshal.Repository;
using System.Text.RegularExpressions;

namespace Marshal.Archiver
{
	public class JobProcess
	{
		/// <summary>
		/// Set only around ExecuteOnTimer and read by the scheduler to skip a schedule while a
		/// timer run is active; unlike Job and JobThread it is not read under a lock.
		/// </summary>
		private bool _runningOnTimer = false;
		private string _repositoryLocation = "";

		private Job _job = null;
		private Thread _thread = null;

		public bool RunningOnTimer
		{
			get
			{
				return _runningOnTimer;
			}
			set
			{
				_runningOnTimer = value;
			}
		}

		public Job Job
		{
			get
			{
				// Locks on this instance, the same lock used by JobThread and GetNextSchedule.
				lock (this)
				{
					return _job;
				}
			}
		}

		public string JobName
		{
			get
			{
				
				// A process without a job yields a null name instead of throwing.
				if (_job == null)
				{
					return null;
				}
				return _job.Name;
			}
		}

		public bool OnDemand
		{
			get
			{
				if (_job == null)
				{
					return false;
				}
				return _job.OnDemand;
			}
		}

		/// <summary>
		/// The thread running the current timer-started job; the service sets it before starting
		/// the thread and aborts it on stop.
		/// </summary>
		public Thread JobThread
		{
			get
			{
				lock (this)
				{
					return _thread;
				}
			}
			set
			{
				lock (this)
				{
					_thread = value;
				}
			}
		}

		public string RepositoryLocation
		{
			get
			{
				return _repositoryLocation;
			}
		}

		public JobProcess(Job job, string repositoryLocation)
		{
			_job = job;
			_repositoryLocation = repositoryLocation;
		}

		public Schedule GetNextSchedule()
		{
			// Called from both timer handlers, which can run on different threads; the lock
			// serialises access to the job's schedule state.
			lock (this)
			{
				return _job.GetNextSchedule();
			}
		}

		/// <summary>
		/// Replaces every param(key) token, in any letter case and with optional whitespace inside
		/// the parentheses, by the raw parameter value, with null becoming empty. Example: key Year
		/// with value 2020 turns "x = PARAM( year )" into "x = 2020". Empty data or a null
		/// parameter set returns the data unchanged.
		/// </summary>
		private string ApplyParameters(Dictionary<string, string> parameters, string data)
		{
			if (!string.IsNullOrEmpty(data) && parameters != null)
			{
				foreach (var kvp in parameters)
				{
					Regex re = new Regex(@"param\(\s*" + kvp.Key + @"\s*\)", RegexOptions.IgnoreCase);
					data = re.Replace(data, kvp.Value ?? "");
				}
			}
			return data;
		}

		/// <summary>
		/// Same matching as ApplyParameters, but each value is quoted for the Windows argument
		/// parser: a token outside quotes gets its own quotes, one inside a quoted span is inserted
		/// without them. Example: value C:\Out\ for a standalone param(dir) becomes "C:\Out\\",
		/// with the trailing backslash doubled so it does not escape the closing quote.
		/// </summary>
		private string ApplyArgumentParameters(Dictionary<string, string> parameters, string data)
		{
			if (!string.IsNullOrEmpty(data) && parameters != null)
			{
				foreach (var kvp in parameters)
				{
					Regex re = new Regex(@"param\(\s*" + kvp.Key + @"\s*\)", RegexOptions.IgnoreCase);
					// The delegate inspects the string as it was before this key's replacements,
					// so match indexes stay valid while the replacement is built.
					string current = data;
					data = re.Replace(current, delegate(Match m)
					{
						// An odd count of unescaped quotes (those after an even run of
						// backslashes) before the match means it sits inside a quoted span.
						bool insideQuotes = Regex.Matches(current.Substring(0, m.Index), @"(?<!\\)(\\\\)*""").Count % 2 == 1;
						int next = m.Index + m.Length;
						// Outside quotes, the closing quote added by QuoteArgument always follows
						// the value; inside quotes, trailing backslashes need doubling only when
						// the token sits directly before the closing quote.
						bool beforeQuote = !insideQuotes || (next < current.Length && current[next] == '"');
						return QuoteArgument(kvp.Value ?? "", insideQuotes, beforeQuote);
					});
				}
			}
			return data;
		}

		/// <summary>
		/// Escapes by the Windows command-line rules: a run of backslashes before a double quote is
		/// doubled and the quote gets one more backslash, while other backslash runs are kept.
		/// Example: a\"b becomes a\\\"b, one backslash doubled to two plus one for the quote.
		/// </summary>
		private static string QuoteArgument(string value, bool insideQuotes, bool beforeQuote)
		{
			StringBuilder sb = new StringBuilder();
			int backslashes = 0;
			foreach (char c in value)
			{
				if (c == '\\')
				{
					backslashes++;
					continue;
				}
				sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
				sb.Append(c);
				backslashes = 0;
			}
			// Backslashes left at the end are doubled only when a quote follows the value.
			sb.Append('\\', beforeQuote ? backslashes * 2 : backslashes);
			return insideQuotes ? sb.ToString() : "\"" + sb.ToString() + "\"";
		}

		/// <summary>
		/// Applies the parameters to each value of a header dictionary and keeps the keys; any
		/// failure is rethrown as a plain Exception with a prefixed message.
		/// </summary>
		private Dictionary<string, string> ApplyParameters(Dictionary<string, string> parameters, Dictionary<string, string> data)
		{
			try
			{
				Dictionary<string, string> b = new Dictionary<string,string>();
				foreach (var d in data)
				{
					b.Add(d.Key, ApplyParameters(parameters, d.Value));
				}
				return b;
			}
			catch (Exception ex)
			{
				throw new Exception("Failed to apply parameters: " + ex.Message);
			}
		}

		/// <summary>
		/// Execute job that was triggered from schedule
		/// </summary>
		public void ExecuteOnTimer(Dictionary<string, string> parameters)
		{
			// Execute catches exceptions from its steps itself, so the flag is also reset after a
			// failed run.
			RunningOnTimer = true;
			
			// Timer runs pass no bound filter values, export to disk rather than memory and report
			// to no callback.
			Execute(parameters, new object[] { }, false, null);

			RunningOnTimer = false;
		}

		/// <summary>
		/// Execute job that was triggered on demand (via wcf) for the job
		/// </summary>
		public JobResult ExecuteOnDemand(Dictionary<string, string> parameters, object[] boundParams, bool inMemory, IOnDemandDualCallback progressCallback = null)
		{
			return Execute(parameters, boundParams, inMemory, progressCallback);
		}

		/// <summary>
		/// Sends one message and returns the next index, or the unchanged index when there is no
		/// callback or the text is blank. A failing callback is logged and yields -1, which every
		/// caller treats as a signal to send nothing more.
		/// </summary>
		protected long SendMessage(IOnDemandDualCallback progressCallback, long msgIndex, string msg, State state, MessageType type)
		{
			try
			{
				if (progressCallback != null && !string.IsNullOrWhiteSpace(msg))
				{
					progressCallback.Message(msgIndex++, msg, state, type);
				}
			}
			catch (Exception e)
			{
				// Never let this one cause an abort
				EventLogger.Log(string.Format("SendMessage: {0}", e.Message), EventLogEntryType.Error);
				return -1;
			}
			return msgIndex;
		}

		/// <summary>
		/// Execute job
		/// </summary>
		private JobResult Execute(Dictionary<string, string> parameters, object[] boundParams, bool inMemory, IOnDemandDualCallback progressCallback = null)
		{
			JobResult jobResult = new JobResult(JobName);
			try
			{
				// Shared by the export and process-output handlers; the process handlers lock on
				// the callback because output and error lines arrive on separate threads.
				long msgIndex = 1; 
				// Fixed for the whole job, so every step's folder name is computed from the same
				// start time.
				DateTime jobStartTime = DateTime.Now;

				foreach (Step step in Job.Steps)
				{
					StepResult stepResult = new StepResult(step.MarshalStructure);
					// Added before the step runs, so a failed step still appears in the result
					// with OK false.
					jobResult.StepResults.Add(stepResult);

					//
					// Get marshal model
					//
					Structure structure = ModelCache.Get(step.MarshalStructure);

					// A missing model is only logged; the step then does nothing and is still
					// marked OK.
					if (structure == null)
					{
						// Let this fall thru if this happens when the model is specified by Job Parameters.
						EventLogger.Log("Unable to load <" + step.MarshalStructure + "> from repository. The affected step(s) cannot execute in Job <" + JobName + ">.", EventLogEntryType.Error);
					}

					if (structure != null)
					{
						if (Globals.IsModelNewerThanEngine(structure))
						{
							// Try to log this, but we really dont care if this one fails
							EventLogger.Log("The model " + step.MarshalStructure + " is created using a Marshal engine newer than the current Marshal Archiver engine. This means that the model may possibly contain features unknown to the current version of the Archiver. We recommend that you upgrade your Marshal Archiver.", EventLogEntryType.Warning);
						}

						//
						// Execute pre processor if specified
						//
						if (!string.IsNullOrEmpty(step.PreProcessor))
						{
							// A missing pre-processor ends the whole job, not just this step.
							if (!File.Exists(step.PreProcessor))
							{
								throw new Exception("The specified pre processor <" + step.PreProcessor + "> for Job <" + JobName + "> does not exist. The Job is terminated.");
							}

							// Create parameter file
							string preProcessorParameterFile = PreProcessorParameters.Create(parameters);

							try
							{
								// The pre-processor gets the path of a parameter file as its only,
								// quoted argument.
								ProcessStartInfo psi = new ProcessStartInfo(step.PreProcessor, @"""" + preProcessorParameterFile + @"""");
								psi.UseShellExecute = false;
								psi.RedirectStandardError = true;
								// Standard output is redirected only when there is a callback to
								// forward it to.
								psi.RedirectStandardOutput = (progressCallback != null);
								psi.RedirectStandardInput = false;
								using (Process preProcessor = Process.Start(psi))
								{
									string preProcessError = null;

									// With a callback, both streams are read asynchronously line
									// by line, and the last error line is kept for the failure
									// message.
									if (progressCallback != null)
									{
										preProcessor.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
											{
												lock (progressCallback)
												if (msgIndex >= 0)
												{
													msgIndex = SendMessage(progressCallback, msgIndex, e.Data, State.PreProcess, MessageType.Error);
													preProcessError = string.Format("Last error: {0}", e.Data);
												}
											};
										preProcessor.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e)
											{
												lock (progressCallback)
												if (msgIndex >= 0)
												{
													msgIndex = SendMessage(progressCallback, msgIndex, e.Data, State.PreProcess, MessageType.Information);														
												}
											};

										preProcessor.BeginOutputReadLine();
										preProcessor.BeginErrorReadLine();
									}
									else
									{
										// Without a callback, all of standard error is read before
										// waiting for exit, so the child cannot block on a full
										// error pipe.
										preProcessError = preProcessor.StandardError.ReadToEnd();
									}

									preProcessor.WaitForExit();

									// A non-zero exit code aborts the job; the catch below deletes
									// the parameter file before rethrowing.
									if (preProcessor.ExitCode != 0)
									{
										throw new Exception("The preprocessor <" + step.PreProcessor + "> returned an exit code of <" + preProcessor.ExitCode + ">. The Job <" + JobName + "> is terminated." + (string.IsNullOrEmpty(preProcessError) ? "" : " Preprocessor error: " + preProcessError));
									}
								}

								// The file as rewritten by the pre-processor becomes the parameter
								// set for this step and every later step.
								parameters = PreProcessorParameters.Load(preProcessorParameterFile);
							}
							catch (Exception ex)
							{
								// Cleanup
								if (File.Exists(preProcessorParameterFile))
								{
									File.Delete(preProcessorParameterFile);
								}

								throw ex;
							}

							// Cleanup
							if (File.Exists(preProcessorParameterFile))
							{
								// The parameter file is deleted on the success path as well as on
								// failure.
								File.Delete(preProcessorParameterFile);
							}
						}

						//
						// Export!
						//
						string exportDirectory = step.Folder.GetName(jobStartTime, DateTime.Now, Job.Name, step.ToString());

						// Export text and Progress messages are forwarded to the callback; a
						// Progress flagged as an exception is reported, followed by an abort
						// notice, and then thrown as a new exception from the handler.
						Export export =
							new Export(
								new ReportProgress(delegate(int percentProgress, object userState)
								{
									if (userState is string)
									{
										if (msgIndex >= 0)
										{
											msgIndex = SendMessage(progressCallback, msgIndex, userState as string, State.Export, MessageType.Information);
										}
									}
									else if (userState is Progress)
									{
										if (msgIndex >= 0)
										{
											msgIndex = SendMessage(progressCallback, msgIndex, (userState as Progress).Message, State.Export, (userState as Progress).IsException ? MessageType.Error : MessageType.Information);
										}
										if ((userState as Progress).IsException)
										{
											if (msgIndex >= 0)
											{
												msgIndex = SendMessage(progressCallback, msgIndex, "The export aborted due to an error.", State.Export, MessageType.Error);
											}
											throw new Exception((userState as Progress).Message);
										}
									}
								}
								)
							);

						// The resolved filter is recorded in the step result as well as set on the
						// export.
						stepResult.MarshalFilter = export.Filter = ApplyParameters(parameters, step.ExportFilter);
						// A null bound-parameter array is replaced by an empty one.
						export.FilterParams = boundParams ?? new object[] { };
						export.ExportHeaderElements = ApplyParameters(parameters, step.CustomHeaders);

						string serverFile = null;

						try
						{
							// In-memory runs write to a stream and return the whole output as
							// UTF-8 text in ServerFile; zip packaging is not set on this path.
							if (inMemory)
							{
								using (MemoryStream memoryStream = new MemoryStream())
								{
									export.Run(structure, memoryStream);

									memoryStream.Seek(0, SeekOrigin.Begin);
									stepResult.ServerFile = Encoding.UTF8.GetString(memoryStream.ToArray());
								}
							}
							else
							{
								export.CreateZipPackage = step.CreateZipArchive;
								// On disk, serverFile keeps the path returned by the export for
								// the import and the post-processor below.
								stepResult.ServerFile = serverFile = export.Run(structure, step.ExportRootDirectory, exportDirectory);
							}

							// Log stats
							try
							{
								// Statistics go to the event log only at full log level, but to
								// the callback whenever messages are still enabled; any failure
								// here is ignored.
								if (export.Stats != null && Job.LogLevel == eJobLogLevel.Full)
								{
									EventLogger.Log("Execution statistics for step " + (Job.Steps.IndexOf(step) + 1) + " of job " + Job.Name + ".\r\n" + export.Stats.ToString(),
																				EventLogEntryType.Information);
								}
								if (msgIndex >= 0)
								{
									msgIndex = SendMessage(progressCallback, msgIndex, "Execution statistics for step " + (Job.Steps.IndexOf(step) + 1) + " of job " + Job.Name + ".\r\n" + export.Stats.ToString(), State.Export, MessageType.Information);
								}
							}
							catch (Exception) { }
						}
						catch (ExportException eex)
						{
							try
							{
								// A partly written export is removed only when its folder name
								// matches this step's folder and it holds a matching index or main
								// XML file; the zip is removed as well when zipping. Cleanup
								// errors are ignored and the export error is rethrown.
								if (!string.IsNullOrEmpty(eex.ExportDirectory) && Directory.Exists(eex.ExportDirectory))
								{
									DirectoryInfo di = new DirectoryInfo(eex.ExportDirectory);
									if (string.Compare(di.Name, exportDirectory, true) == 0)
									{
										if (
													(di.GetFiles(string.Format("{0}_index.xml", di.Name)).Length == 1) ||
													(di.GetFiles(string.Format("{0}.xml", di.Name)).Length == 1)
											)
										{
											Directory.Delete(eex.ExportDirectory, true);
										}
									}

									if (step.CreateZipArchive && string.Compare(new FileInfo(eex.ExportFile).Extension, ".zip", true) == 0 && File.Exists(eex.ExportFile))
									{
										File.Delete(eex.ExportFile);
									}
								}
							}
							catch (Exception) { }

							throw eex;
						}

						//
						// Invoke Import during the export JOB?
						//
						if (step.ExecuteImportStatements && Marshal.Exporting.Engine.HasImportRules(structure))
						{
							// Import reads the UTF-8 text for in-memory runs and the exported file
							// path otherwise.
							Import import = new Import();

							if (inMemory)
							{
								import.RunInMemory(stepResult.ServerFile);
							}
							else
							{
								import.Run(serverFile);
							}
						}
					
						//
						// Execute post processor if defined
						//
						if (!string.IsNullOrEmpty(step.PostProcessor.Executable))
						{
							if (!File.Exists(step.PostProcessor.Executable))
							{
								throw new Exception("The specified post processor <" + step.PostProcessor.Executable + "> for Job <" + JobName + "> does not exist. The Job is terminated.");
							}

							// The export directory token is the folder that holds the exported
							// root file.
							string exportRootDirectory = Path.GetDirectoryName(serverFile);

							// Executable argument string
							string argString = step.PostProcessor.ArgumentString();
							// Angle-bracket tokens are replaced literally, without quoting, before
							// the param(...) tokens are quoted; the structure and model tokens
							// both give the step's structure name.
							argString = argString.Replace("<export root file>", serverFile);
							argString = argString.Replace("<export directory>", exportRootDirectory);
							argString = argString.Replace("<job name>", Job.Name);
							argString = argString.Replace("<step name>", step.ToString());
							argString = argString.Replace("<marshal structure>", step.MarshalStructure);
							argString = argString.Replace("<marshal model>", step.MarshalStructure);
							argString = ApplyArgumentParameters(parameters, argString);

							ProcessStartInfo psi = new ProcessStartInfo(step.PostProcessor.Executable, argString);
							psi.UseShellExecute = false;
							psi.RedirectStandardError = true;
							psi.RedirectStandardOutput = (progressCallback != null);
							psi.RedirectStandardInput = false;
							using (Process postProcessor = Process.Start(psi))
							{								
								string postProcessError = null;

								if (progressCallback != null)
								{
									postProcessor.ErrorDataReceived += delegate(object sender, DataReceivedEventArgs e)
										{
											lock (progressCallback)
											if (msgIndex >= 0)
											{
												msgIndex = SendMessage(progressCallback, msgIndex, e.Data, State.PostProcess, MessageType.Error);
												postProcessError = string.Format("Last error: {0}", e.Data);
											}
										};
									postProcessor.OutputDataReceived += delegate(object sender, DataReceivedEventArgs e)
										{
											lock (progressCallback)
											if (msgIndex >= 0)
											{
												msgIndex = SendMessage(progressCallback, msgIndex, e.Data, State.PostProcess, MessageType.Information);
											}
										};

									postProcessor.BeginOutputReadLine();
									postProcessor.BeginErrorReadLine();
								}
								else
								{
									postProcessError = postProcessor.StandardError.ReadToEnd();
								}

								postProcessor.WaitForExit();

								// Unlike the pre-processor, a non-zero exit code here does not
								// stop the job: it is logged and appended to the job message,
								// which later makes the job result fail.
								if (postProcessor.ExitCode != 0)
								{
									try
									{
										string logMessage = "The post processor <" + step.PostProcessor.Executable + "> for Job <" + JobName + "> exited with code=" + postProcessor.ExitCode + "." + (string.IsNullOrEmpty(postProcessError) ? "" : " Postprocessor error: " + postProcessError);

										// Log it!
										EventLogger.Log(logMessage, EventLogEntryType.Error);

										// Append to posible fail message
										jobResult.Message = string.IsNullOrEmpty(jobResult.Message) ? logMessage : jobResult.Message + ", " + logMessage;
									}
									catch (Exception) { }
								}
							}
						}

					}

					// Reached only when the step finishes without an exception.
					stepResult.OK = true;
				}

			}
			catch (Exception e)
			{
				try
				{
					// Any exception ends the job and leaves the remaining steps unrun; the whole
					// exception chain with stack traces is logged and its message becomes the job
					// message.
					EventLogger.Log(e, true, EventLogEntryType.Error);
					jobResult.Message = e.Message;
				}
				catch (Exception) { }
			}
			GC.Collect();
			// OK is derived from the message: any recorded error text, including a post-processor
			// failure, makes it false.
			jobResult.OK = string.IsNullOrEmpty(jobResult.Message);
			return jobResult;
		}
	}
}
