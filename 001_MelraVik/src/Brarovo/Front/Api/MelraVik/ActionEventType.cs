/*
 * Names the action kinds an event reports: entity lifecycle changes plus payment, bill and split
 * steps.
 */
namespace Brarovo.Front.Api.MelraVik
{
    public enum ActionEventType
    {
        Created,
        Updated,
        Removed,
        Restored,
        NavigatingToPaymentScreen,
        BillChequePrinting,
        OrderBillCancelled,
        OrderSplittedByCashRegisters
    }
}
