/*
 * Holds the outcome of a job run as WCF data contracts: a job-level result with its name, an
 * overall OK flag and a message, and one StepResult per step with the structure name, the filter
 * used and the server file. Both start as not OK with empty strings, so an unset field serialises
 * as empty rather than null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Marshal.Archiver
{
	#region [ JobResult ]
	/// <summary>
	/// This class represents a job result. It is sent back by WCF to clients.
	/// </summary>	
	[DataContract]
	public class JobResult
	{
		private bool _ok = false;
		private string _jobName = string.Empty;
		private string _message = string.Empty;
		/// <summary>
		/// Filled in step order by the job runner; a step that fails keeps OK false.
		/// </summary>
		private List<StepResult> _stepResults = new List<StepResult>();

		public JobResult()
		{
		}

		public JobResult(string jobName)
		{
			JobName = jobName;
		}

		[DataMember]
		public bool OK
		{
			get
			{
				return _ok;
			}
			set
			{
				_ok = value;
			}
		}
		[DataMember]
		public string JobName
		{
			get
			{
				return _jobName;
			}
			set
			{
				_jobName = value;
			}
		}
				
		[DataMember]
		public string Message
		{
			get
			{
				return _message;
			}
			set
			{
				_message = value;
			}
		}

		[DataMember]
		public List<StepResult> StepResults
		{
			get
			{
				return _stepResults;
			}
			set
			{
				_stepResults = value;
			}
		}
	}
	#endregion [ JobResult ]

	#region [ StepResult ]
	/// <summary>
	/// A Job has 0, 1 or more steps. And is meant to be contained in a JobResult instance.
	/// </summary>
	[DataContract]
	public class StepResult
	{
		private bool _ok = false;
		private string _marshalStructureName = string.Empty;
		private string _marshalFilter = string.Empty;
		private string _serverFile = string.Empty;

		public StepResult()
		{
		}

		public StepResult(string marshalStructureName)
		{
			MarshalStructureName = marshalStructureName;
		}	
		
		[DataMember]
		public bool OK
		{
			get
			{
				return _ok;
			}
			set
			{
				_ok = value;
			}
		}

		[DataMember]
		public string MarshalStructureName
		{
			get
			{
				return _marshalStructureName;
			}
			set
			{
				_marshalStructureName = value;
			}
		}
		[DataMember]
		public string MarshalFilter
		{
			get
			{
				return _marshalFilter;
			}
			set
			{
				_marshalFilter = value;
			}
		}
		/// <summary>
		/// Holds either the exported file path or, for in-memory runs, the exported content itself.
		/// </summary>
		[DataMember]
		public string ServerFile
		{
			get
			{
				return _serverFile;
			}
			set
			{
				_serverFile = value;
			}
		}

	}
	#endregion [ StepResult ]
}
