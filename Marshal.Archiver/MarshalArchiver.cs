/*
 * Runs the archiver as a Windows service. On start it builds a JobProcess for each enabled
 * configured job, preloads models, arms one-shot timers for scheduled jobs and opens the WCF
 * service hosts listed in the application configuration. A job timer is armed only when its next
 * run is less than two update periods away, and a recurring one-minute update timer starts stopped
 * job timers as their schedules enter that window. Each firing starts the job on its own thread
 * and re-arms the timer for the next schedule. On stop, timers are disposed, job threads are
 * aborted and joined, and hosts are closed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using Marshal.Archiver.Database;
using Marshal.Archiver.Database.Config;

namespace Marshal.Archiver
{	
	/// <summary>
	/// Start up code, install as windows service
	/// </summary>
	public class MarshalArchiver : ServiceBase
	{
		/// <summary>
		/// Milliseconds to wait for each aborted job thread on stop.
		/// </summary>
		private const int _threadJoinTimeout = 60000;
		/// <summary>
		/// Update period in milliseconds; twice this value, two minutes, is the horizon within
		/// which a job timer is armed.
		/// </summary>
		private const double _updateTimerInterval = 60000;
		private List<JobProcessTimer> _timers = new List<JobProcessTimer>();
		private List<ServiceHost> _hosts = new List<ServiceHost>();
		private System.Timers.Timer _updateTimer = null;
		public const string EventSource = "Marshal Archiver";
		private IContainer components = null;
		
		/// <summary>
		/// All jobs
		/// </summary>
		private static List<JobProcess> _jobs = new List<JobProcess>();

		/// <summary>
		/// Static list read from several threads without locking; filled in SetupJobs and cleared
		/// on stop.
		/// </summary>
		public static List<JobProcess> Jobs
		{			
			get
			{
				return _jobs;
			}
		}
	
		/// <summary>
		/// Constructor
		/// </summary>
		public MarshalArchiver()
		{
			InitializeComponent();
			EventLog.Log = EventLogger.sLog;
		}

		/// <summary>
		/// Case-insensitive lookup by job name; the first match wins, and null is returned when
		/// none matches.
		/// </summary>
		public static JobProcess FindJobProcess(string jobName)
		{
			foreach (JobProcess jobProcess in Jobs)
			{
				if (string.Compare(jobProcess.JobName, jobName, true) == 0)
				{
					return jobProcess;
				}
			}
			return null;
		}

		private void SetupJobs()
		{
			//
			// Create jobs
			//
			List<string> jobNames = new List<string>();
			List<string> ignoredJobNames = new List<string>();
			Engine engine = new Engine();
			foreach (Job job in engine.Configuration.Jobs)
			{
				if (job.Enabled)
				{
					// Each enabled job is listed with its on-demand and scheduled flags for the
					// start-up log entry.
					jobNames.Add(job.Name + (job.OnDemand ? ", on demand" : "") + ((job.Schedules.Count > 0) ? ", scheduled" : ""));
					_jobs.Add(new JobProcess(job, engine.Configuration.RepositoryLocation));
				}			
				else
				{
					ignoredJobNames.Add((job.Name ?? ""));
				}
			}

			// Load all models, preferably those that have expiration date
			List<string> models = ModelCache.Load();

			EventLogger.Log(
				string.Format(
					"Starting up jobs...\r\n\r\nEnabled jobs:\r\n{0}\r\n\r\nDisabled jobs:\r\n{1}\r\n\r\nCached models:\r\n{2}", 
					(jobNames.Count > 0 ? string.Join("\r\n", jobNames.ToArray()) : "None"), 
					(ignoredJobNames.Count > 0 ? string.Join("\r\n", ignoredJobNames.ToArray()) : "None"),
					(models.Count > 0 ? string.Join("\r\n", models.ToArray()) : "None")
				)
				, EventLogEntryType.Information
			);
		}

		private void SetupTimers()
		{
			//
			// Create update timer
			//
			if (_updateTimer == null)
			{
				_updateTimer = new System.Timers.Timer(_updateTimerInterval);
				_updateTimer.AutoReset = true;
				_updateTimer.Elapsed += new ElapsedEventHandler(updateTimer_Elapsed);
				_updateTimer.Start();
			}

			//
			// Create timer per scheduled job
			//
			foreach (JobProcess jobProcess in _jobs)
			{
				Schedule schedule = jobProcess.GetNextSchedule();
				if (schedule != null)
				{
					double? interval = schedule.NextDateInterval();
					if (interval != null)
					{
						// Only schedules with a positive interval get a timer, and a disabled
						// timer is still added to the list for the update timer to start later.
						if (interval.Value > 0)
						{
							JobProcessTimer processTimer = new JobProcessTimer(jobProcess);
							processTimer.Elapsed += new ElapsedEventHandler(processTimer_Elapsed);
							processTimer.AutoReset = false;
							processTimer.JobScheduleParameters = schedule.JobParameters;
							// Example: a run due in 5 minutes (300000 ms) is not armed now; once
							// less than 120000 ms remain, the update timer starts it.
							if (interval.Value < _updateTimerInterval * 2)
							{
								processTimer.Interval = interval.Value;
								processTimer.Start();
							}
							_timers.Add(processTimer);
						}
					}
				}
			}
		}

		/// <summary>
		/// Every minute, starts each stopped job timer whose next schedule falls within two update
		/// periods, with that schedule's parameters; running timers are left alone.
		/// </summary>
		private void updateTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			try
			{
				foreach (JobProcessTimer processTimer in _timers)
				{
					if (processTimer.Enabled == false)
					{
						Schedule schedule = processTimer.JobProcess.GetNextSchedule();
						if (schedule != null)
						{
							double? interval = schedule.NextDateInterval();
							if (interval != null)
							{
								if (interval.Value > 0 && interval.Value < (_updateTimerInterval * 2))
								{
									processTimer.Interval = interval.Value;									
									processTimer.JobScheduleParameters = schedule.JobParameters;
									processTimer.Start();
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				EventLogger.Log("Failed to update timer: " + ex.Message, EventLogEntryType.Error);
			}
		}

		private void processTimer_Elapsed(object sender, ElapsedEventArgs e)
		{
			//
			// Kickstart job
			//
			try
			{
				if (sender is JobProcessTimer)
				{
					JobProcessTimer timer = sender as JobProcessTimer;

					// A job still running from an earlier timer firing is skipped, not queued, and
					// the timer is still re-armed below.
					if (timer.JobProcess.RunningOnTimer)
					{
						EventLogger.Log("Schedule ignored, the job " + timer.JobProcess.Job.Name + " is already running", EventLogEntryType.Error);
					}
					else
					{
						if (timer.JobProcess.Job.LogLevel == eJobLogLevel.Full)
						{
							EventLogger.Log("Starting job: " + timer.JobProcess.Job.Name, EventLogEntryType.Information);
						}
						// The parameters of the firing schedule are handed over now, before the timer is re-armed below.
						timer.JobProcess.JobThread = new Thread(new ParameterizedThreadStart(timer.Execute));
						timer.JobProcess.JobThread.Start(timer.JobScheduleParameters);
					}

					//
					// Start again
					//
					Schedule schedule = timer.JobProcess.GetNextSchedule();
					// AutoReset is false, so the timer stops after each firing; re-arming here
					// covers schedules already due soon, and later ones are picked up by the
					// update timer.
					if (schedule != null)
					{
						double? interval = schedule.NextDateInterval();
						if (interval != null)
						{
							if (interval.Value > 0 && interval.Value < (_updateTimerInterval * 2))
							{
								timer.Interval = interval.Value;
								timer.JobScheduleParameters = schedule.JobParameters;
								timer.Start();
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				EventLogger.Log(ex.Message, EventLogEntryType.Error);
			}
		}

		protected override void OnStart(string[] args)
		{
			try
			{
				//
				// Make sure events are logged
				//
				Globals.EventLogger.LogEvents = true;

				//
				// Start jobs and timers
				//
				SetupJobs();

				SetupTimers();

				//
				// Get config section from app.config
				//
				try
				{
					List<string> hostList = new List<string>();

					// Opens one ServiceHost per service element; the logged address is the first
					// endpoint's, resolved against the first base address when it is relative.
					ServicesSection servicesSection = (ServicesSection)ConfigurationManager.GetSection(@"system.serviceModel/services");
					foreach (ServiceElement se in servicesSection.Services)
					{
						ServiceHost host = new ServiceHost(Type.GetType(se.Name), new Uri[] { });
						host.Open();
						_hosts.Add(host);
						hostList.Add(string.Format("{0,-50} {1}", se.Name, (se.Endpoints[0].Address.IsAbsoluteUri ? se.Endpoints[0].Address.ToString() : new Uri(new Uri(se.Host.BaseAddresses[0].BaseAddress), se.Endpoints[0].Address.ToString()).ToString())));
					}

					EventLogger.Log("Service hosts:\r\n\r\n" + string.Join("\r\n", hostList.ToArray()), EventLogEntryType.Information);
				}
				catch (CommunicationException ex)
				{
					// A communication failure closes or aborts every host opened so far, while
					// jobs and timers keep running.
					EventLogger.Log(ex.Message, EventLogEntryType.Error);
					AbortHosts();
				}
			}
			catch (Exception e)
			{
				EventLogger.Log(e.Message, EventLogEntryType.Error);
			}
		}

		/// <summary>
		/// Opened hosts get ten seconds to close; hosts in any other state, or that fail to close,
		/// are aborted. The list is emptied afterwards.
		/// </summary>
		protected void AbortHosts()
		{
			_hosts.ForEach(
				delegate(ServiceHost sh)
				{
					try
					{ 
						if (sh.State == CommunicationState.Opened)
						{
							sh.Close(new TimeSpan(0, 0, 10));
						}
						else
						{
							sh.Abort();
						}
					}
					catch (Exception)
					{
						try { sh.Abort(); }
						catch (Exception) { }
					}
				}
			);
			_hosts.Clear();
		}

		protected override void OnStop()
		{
			try
			{
				// Timers are stopped first, then running job threads are aborted and each joined
				// for up to a minute; errors at each stage are ignored.
				_updateTimer.Stop();
				_updateTimer.Dispose();
				_updateTimer = null;
				
				foreach (JobProcessTimer jobProcessTimer in _timers)
				{
					try
					{
						jobProcessTimer.Stop();
						jobProcessTimer.Dispose();
					}
					catch (Exception)
					{
					}
				}
				_timers.Clear();

				foreach (JobProcess jobProcess in _jobs)
				{
					try
					{
						if (jobProcess.JobThread != null)
						{
							jobProcess.JobThread.Abort();
							jobProcess.JobThread.Join(_threadJoinTimeout);
						}
					}
					catch (Exception)
					{
					}
				}
				_jobs.Clear();

				AbortHosts();
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Dispose components
		/// </summary>
		/// <param name="disposing"></param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.ServiceName = EventSource;
		}
	}
}
