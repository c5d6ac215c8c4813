using System.Collections.Generic;

namespace Marshal.Archiver
{
	/// <summary>
	/// One-shot timer tied to a job; carries the parameters of the schedule that armed it.
	/// </summary>
	public class JobProcessTimer : System.Timers.Timer
	{
		private Dictionary<string, string> _jobScheduleParameters = new Dictionary<string, string>();
		private JobProcess _jobProcess;

		public JobProcess JobProcess
		{
			get
			{
				lock (this)
				{
					return _jobProcess;
				}
			}
		}

		public Dictionary<string, string> JobScheduleParameters
		{
			get
			{
				lock (this)
				{
					return _jobScheduleParameters;
				}
			}
			set
			{
				lock (this)
				{
					_jobScheduleParameters = value;
				}
			}
		}

		public JobProcessTimer(JobProcess jobProcess)
		{
			_jobProcess = jobProcess;
		}

		public JobProcessTimer(JobProcess jobProcess, double interval) :
			base(interval)
		{
			_jobProcess = jobProcess;
		}

		/// <summary>
		/// Runs on the job thread started by the service, with the parameters of the schedule that
		/// fired; the job's RunningOnTimer flag is set during the run.
		/// </summary>
		public void Execute(object scheduleParameters)
		{			
			if (this.JobProcess != null)
			{
				this.JobProcess.ExecuteOnTimer(scheduleParameters as Dictionary<string, string>);
			}
		}
	}
}
