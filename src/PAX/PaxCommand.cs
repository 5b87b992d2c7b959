/*
 * Commands passed to Ecr.Exec as their integer values, starting at zero.
 */
namespace PosTerminal.PAX
{
	public enum PaxCommand
	{
		Open,
		Start,
		Continue,
		Cancel,
		Close
	}
}
