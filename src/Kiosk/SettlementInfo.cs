/*
 * The terminal's totals of the day: debits (sales), credits (refunds) and cancellations.
 */
namespace Interfaces.PosTerminal.Models;

public class SettlementInfo
{
    public double TotalsDebitAmt { get; set; }
    public uint TotalsDebitNum { get; set; }
    public double TotalsCreditAmt { get; set; }
    public uint TotalsCreditNum { get; set; }
    public double TotalsCancelledAmt { get; set; }
    public uint TotalsCancelledNum { get; set; }
}
