// Stand-in for the FDT 1.x interfaces of the FDT interop assembly (namespace Jigfdt.Fdt100),
// outside code that no registry serves: only the members that the DTM, the GUI, the stand-ins
// and the frame's part (the example and the tests) call.
namespace Jigfdt.Fdt100
{
	public interface IDtm
	{
		bool InvokeFunctionRequest(string invokeId, string functionCall);
	}

	public interface IDtm2 { }
	public interface IDtmInformation { }
	public interface IDtmInformation2 { }
	public interface IDtmParameter { }
	public interface IDtmChannel { }
	public interface IDtmActiveXInformation { }
	public interface IDtmActiveXControl { }
	public interface IFdtChannel { }
	public interface IFdtContainer { }

	public interface IFdtChannelCollection
	{
		IFdtChannel get_Item(ref object pvarIndex);
	}

	/// <summary>What the frame is told by a DTM.</summary>
	public interface IDtmEvents
	{
		void OnApplicationClosed(string invokeId);
		void OnPreparedToRelease(string systemTag);
		void OnPreparedToReleaseCommunication(string systemTag);
	}

	/// <summary>The communication component a DTM sends its requests to.</summary>
	public interface IFdtCommunication
	{
		string GetSupportedProtocols();
		bool ConnectRequest(IFdtCommunicationEvents callback, string invokeId, string protocolId, string fdtXmlDocument);
		bool DisconnectRequest(string invokeId, string fdtXmlDocument);
		bool TransactionRequest(string invokeId, string fdtXmlDocument);
	}

	/// <summary>How the communication component answers a DTM.</summary>
	public interface IFdtCommunicationEvents
	{
		void OnConnectResponse(string invokeId, string response);
		void OnDisconnectResponse(string invokeId, string response);
		void OnTransactionResponse(string invokeId, string response);
	}

	public interface IFdtCommunicationEvents2 { }
}
