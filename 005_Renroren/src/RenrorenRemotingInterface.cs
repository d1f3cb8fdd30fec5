/*
Remote Copying Interface
*/

namespace Renroren
{
	/// <summary>
	/// Contract seen by remote callers; RenrorenRemoting returns an empty string on failure.
	/// </summary>
	public interface RenrorenRemotingInterface
	{
		string  GetInfo(uint copier_number);
		string  ResetCopier(uint copier_number);
		string  CopierNoInfo();
	}
}
