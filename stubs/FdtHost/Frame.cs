using System.Collections.Generic;
using Jigfdt.Fdt100;

// Stand-in for the FDT frame application, a host program that is not rebuilt here: it only keeps
// what a DTM tells it.
namespace FdtHost
{
	public class Frame : IFdtContainer, IDtmEvents
	{
		public readonly List<string> ClosedApplications = new List<string>();
		public readonly List<string> PreparedToRelease = new List<string>();
		public readonly List<string> PreparedToReleaseCommunication = new List<string>();

		public void OnApplicationClosed(string invokeId)
		{
			ClosedApplications.Add(invokeId);
		}

		public void OnPreparedToRelease(string systemTag)
		{
			PreparedToRelease.Add(systemTag);
		}

		public void OnPreparedToReleaseCommunication(string systemTag)
		{
			PreparedToReleaseCommunication.Add(systemTag);
		}
	}
}
