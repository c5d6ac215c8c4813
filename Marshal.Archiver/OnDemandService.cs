/*
 * Serves both contracts from one class, so the plain and the duplex endpoints run the same
 * methods. Each method first looks up the job by name. It logs and stops if the job is missing or
 * does not allow on demand runs. It then hands off to ExecuteOnDemand, replacing null arguments
 * with empty collections. Exceptions are logged and never reach the caller.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Marshal.Archiver.Database.Config;
using System.Diagnostics;
using Marshal.Repository;

namespace Marshal.Archiver
{
	// WCF service for on demand execution of Marshal.Archiver jobs

	[ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Multiple)]
	public class OnDemandService : IOnDemand, IOnDemandDual {

		public JobResult Execute(string jobName, Dictionary<string, string> parameters, object[] boundParams) {
			var jr = new JobResult(jobName);

			// call back channel
			IOnDemandDualCallback cb = null;
			// On the plain endpoint there is no callback channel. Any exception here leaves cb
			// null, so the job runs without sending progress messages.
			try { cb = OperationContext.Current.GetCallbackChannel<IOnDemandDualCallback>(); }
			catch (Exception) { cb = null; }

			try {
				var job = MarshalArchiver.FindJobProcess(jobName);
				if (job == null) {
					// A null jobName is shown as "not specified", so the log line still says what
					// was asked for.
					jr.Message = "The job \"" + (jobName ?? "not specified") + "\" could not be found/is not enabled";
					EventLogger.Log(jr.Message, EventLogEntryType.Error);
					return jr;
				}
				if (!job.OnDemand) {
					jr.Message = "Execute ignored; the job \"" + jobName + "\" does not allow on demand execution";
					EventLogger.Log(jr.Message, EventLogEntryType.Error);
					return jr;
				}

				if (job.Job.LogLevel == eJobLogLevel.Full) {
					EventLogger.Log("Starting job on demand: " + jobName, EventLogEntryType.Information);
				}

				// Differs from ExecuteInMemory only in the false flag passed here.
				jr = job.ExecuteOnDemand(parameters ?? new Dictionary<string, string>(), boundParams ?? new object[0], false, cb);
			}
			catch (Exception ex) {
				// If the lookup or the job throws, the caller still gets a result: the fresh
				// JobResult made at the start, which carries no message.
				EventLogger.Log(ex.Message, EventLogEntryType.Error);
			}

			return jr;
		}

		public JobResult ExecuteInMemory(string jobName, Dictionary<string, string> parameters, object[] boundParams) {
			var jr = new JobResult(jobName);

			// call back channel
			IOnDemandDualCallback cb = null;
			try { cb = OperationContext.Current.GetCallbackChannel<IOnDemandDualCallback>(); }
			catch (Exception) { cb = null; }

			try {
				var job = MarshalArchiver.FindJobProcess(jobName);

				if (job == null) {
					jr.Message = "The job \"" + (jobName ?? "not specified") + "\" could not be found/is not enabled";
					EventLogger.Log(jr.Message, EventLogEntryType.Error);
					return jr;
				}
				if (!job.OnDemand) {
					jr.Message = "Execute ignored; the job \"" + jobName + "\" does not allow on demand execution";
					EventLogger.Log(jr.Message, EventLogEntryType.Error);
					return jr;
				}

				if (job.Job.LogLevel == eJobLogLevel.Full) {
					EventLogger.Log("Starting job on demand: " + jobName, EventLogEntryType.Information);
				}

				jr = job.ExecuteOnDemand(parameters ?? new Dictionary<string, string>(), boundParams ?? new object[0], true, cb);
			}
			catch (Exception ex) {
				EventLogger.Log(ex.Message, EventLogEntryType.Error);
			}

			return jr;
		}

		/// <summary>
		/// There is no result to return, and null is passed as the callback, so no messages are
		/// sent even when the call comes through the duplex endpoint.
		/// </summary>
		public void ExecuteOneWay(string jobName, Dictionary<string, string> parameters, object[] boundParams) {
			try {
				var job = MarshalArchiver.FindJobProcess(jobName);

				if (job == null) {
					EventLogger.Log("The job \"" + (jobName ?? "not specified") + "\" could not be found/is not enabled", EventLogEntryType.Error);
					return;
				}
				if (!job.OnDemand) {
					EventLogger.Log("Execute ignored; the job \"" + jobName + "\" does not allow on demand execution", EventLogEntryType.Error);
					return;
				}

				if (job.Job.LogLevel == eJobLogLevel.Full) {
					EventLogger.Log("Starting job: " + jobName, EventLogEntryType.Information);
				}

				job.ExecuteOnDemand(parameters ?? new Dictionary<string, string>(), boundParams ?? new object[0], false, null);
			}
			catch (Exception ex) {
				EventLogger.Log(ex.Message, EventLogEntryType.Error);
			}
		}
	}
}
