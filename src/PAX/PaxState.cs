/*
 * Terminal states reported through onStateChanged; only Idle and Ready release waits.
 */
namespace PosTerminal.PAX
{
	public enum PaxState
	{
		Idle			= 0x00,
		Opening			= 0x01,
		Ready			= 0x02,
		WaitContinue	= 0x03,
		OperationInit	= 0x04,
		OperationStart	= 0x05,
		ForcedCancel	= 0x06,
		SendEot			= 0x07,
		Closing			= 0x08
	}
}
