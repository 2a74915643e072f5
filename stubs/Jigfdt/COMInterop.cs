using System;

// Stand-in for the COM persistence interfaces of the FDT interop assembly (namespace
// Jigfdt.COMInterop), outside code that no registry serves: only what HrDtm implements explicitly.
namespace Jigfdt.COMInterop
{
	public interface UCOMIPersist
	{
		void GetClassID(out Guid pClassId);
	}

	public interface UCOMIPersistStreamInit
	{
		void GetClassID(out Guid pClassId);
	}

	public interface UCOMIPersistPropertyBag
	{
		void GetClassID(out Guid pClassId);
	}

	public interface UCOMIPropertyBag { }
	public interface UCOMIErrorLog { }
}
