/*
 * One payment line: a type name, a prepayment flag and a decimal amount.
 */
namespace MelraVik.Common.Models.Snapshots.Items
{
    public class Payment
    {
        public string PaymentTypeName { get; set; }

        public bool IsPrepayment { get; set; }

        public decimal Amount { get; set; }
    }
}
