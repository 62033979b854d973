/*
 * Holds the receipt footer content that Document passes to DocDrawer.Footer on the last page.
 * Summary and TaxationInfo are structs, so the properties hold copies taken at construction, and
 * TaxInfo is nullable so it can be absent. AdditionalInfo is a class, so its instance is shared by
 * reference with the caller.
 */
using System;

namespace Printing.Classes.Print
{
    internal class Footer
    {
        public Footer(Summary summary, string note, string appNote, TaxationInfo? taxationInfo, string warningMessage = "", AdditionalInfo additionalData = null)
        {
            SummaryContent = summary;
            Note = note;
            TaxInfo = taxationInfo;
            WarningMessage = warningMessage;
            AppNote = appNote;
            AdditionalData = additionalData;
        }

        public string Note { get; private set; }
        public string WarningMessage { get; private set; }
        public Summary SummaryContent { get; private set; }
        public TaxationInfo? TaxInfo { get; private set; }
        /// <summary>
        /// Unlike the other constructor-set values, AppNote can still be changed within the
        /// assembly, and AdditionalData can be changed by any caller.
        /// </summary>
        public string AppNote { get; internal set; }
        public AdditionalInfo AdditionalData { get; set; }

        /// <summary>
        /// Amounts and labels arrive as preformatted strings; only ItemsCount is numeric.
        /// </summary>
        public struct Summary
        {
            public string Info { get; set; }
            public string Total { get; set; }
            public string TotalPaid { get; set; }
            public string SubTotal { get; set; }
            public string TaxBreakdown { get; set; }
            public string Discounts { get; set; }
            public string Currency { get; set; }
            public string Code { get; set; }
            public int ItemsCount { get; set; }
            public string PaymentMethods { get; set; }
        }

        /// <summary>
        /// Date is nullable, so a receipt may carry no date at all.
        /// </summary>
        public struct TaxationInfo
        {
            public DateTime? Date { get; set; }
            public string SDCID { get; set; }
            public string ReceiptNumber { get; set; }
            public string OriginalReceiptNumber { get; set; }
            public string SdcReceiptNumber { get; set; }
            public string MRC { get; set; }
            public string InternalData { get; set; }
            public string Signature { get; set; }
            public string ReceiptCode { get; set; }
            public string TransactionTypeCode { get; set; }
            public bool IsCopy { get; set; }
            public bool InTrainingMode { get; set; }
        }

        public class AdditionalInfo
        {
            public bool ShowVSDC { get; set; }
            public int CopyCount { get; set; }
            public int BillID { get; set; }
            public string PrintedByUser { get; set; }
        }
    }
}
