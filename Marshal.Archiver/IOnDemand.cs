/*
 * Two WCF contracts expose the same three job operations. One is plain, and the other requires a
 * session and adds a callback contract, so a client of that endpoint can receive messages while a
 * job runs. Execute and ExecuteInMemory wait and return a JobResult. ExecuteOneWay returns nothing
 * to the caller.
 */
using System.Collections.Generic;
using System.ServiceModel;

namespace Marshal.Archiver
{
	[ServiceContract(Namespace = "http://www.sylebex.com/Marshal/Archiver/OnDemandService")]
	public interface IOnDemand
	{
		[OperationContract]
		JobResult Execute(string jobName, Dictionary<string, string> parameters, object[] boundParams);

		[OperationContract]
		JobResult ExecuteInMemory(string jobName, Dictionary<string, string> parameters, object[] boundParams);
	
		[OperationContract(IsOneWay = true)]
		void ExecuteOneWay(string jobName, Dictionary<string, string> parameters, object[] boundParams);
	}

	/// <summary>
	/// A callback contract needs a session, so SessionMode.Required is set on this contract only.
	/// </summary>
	[ServiceContract(SessionMode = SessionMode.Required, CallbackContract = typeof(IOnDemandDualCallback), Namespace = "http://www.sylebex.com/Marshal/Archiver/OnDemandServiceDual")]
	public interface IOnDemandDual
	{
		[OperationContract]
		JobResult Execute(string jobName, Dictionary<string, string> parameters, object[] boundParams);

		[OperationContract]
		JobResult ExecuteInMemory(string jobName, Dictionary<string, string> parameters, object[] boundParams);

		[OperationContract(IsOneWay = true)]
		void ExecuteOneWay(string jobName, Dictionary<string, string> parameters, object[] boundParams);
	}

	public interface IOnDemandDualCallback
	{
		/// <summary>
		/// One-way, so the service sends each message without waiting for a reply from the client.
		/// </summary>
		[OperationContract(IsOneWay = true)]
		void Message(long msgIndex, string msg, State state, MessageType type);
	}

	public enum State
	{
		PreProcess,
		Export,
		PostProcess
	}

	public enum MessageType
	{
		Information,
		Error
	}
}
