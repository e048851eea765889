/*
 * Holds one case row as a flat serializable object whose properties mirror the columns that
 * GetCGSSLogDistinctBySearch returns. The case fields from fn_CGSSTranDT_State come first,
 * followed by the CGSSLogDistinct log fields from CustomID1 through UploadDeleteData. Money
 * amounts and the two log timestamps are nullable, while the other dates are kept as strings.
 */
using System;

namespace CGSSDataTransfer.DAT
{
    [Serializable]
    public class CGSSLogDistinctDTO
    {
        public string CustomID { get; set; }
        public string ApplyDate { get; set; }
        public string Fund_Name { get; set; }
        public Int32 Fund_Year { get; set; }
        public Int32 Fund_Category { get; set; }
        public string Organization_Name { get; set; }
        public string Organization_ID { get; set; }
        public Int32 Organization_Type { get; set; }
        public string Subject { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public decimal?  Budget_Total { get; set; }
        public decimal? Budget_SelfProvided { get; set; }
        public decimal? Budget_Applied  { get; set; }
        public string ExternalSubsidy_UnitName { get; set; }
        public decimal? ExternalSubsidy_Amount { get; set; }
        public string ExternalSubsidy_UnitName_Amount { get; set; }
        public string AccountingReport { get; set; }
        public string AuditAgency { get; set; }
        public string Approval_Reference { get; set; }
        public string Approval_Date { get; set; }
        public string Confirm_Date { get; set; }
        public decimal? Confirm_Amount { get; set; }
        public string Payment_Date { get; set; }
        public string Payment_SourceFund_Name { get; set; }
        public Int32 Payment_SourceFund_Year { get; set; }
        public Int32 Payment_SourceFund_Category { get; set; }
        public string Verify_Date { get; set; }
        public decimal? Verify_Amount { get; set; }
        public string 核准狀態 { get; set; }
        public string 不核准原因 { get; set; }
        public string 階段 { get; set; }
        /// <summary>
        /// Holds the log table's own CustomID, which that query returns under this alias. It is
        /// null when the case has no log row, so it tells logged cases apart from unlogged ones.
        /// </summary>
        public string CustomID1 { get; set; }
        public DateTime? UploadDateTime { get; set; }
        public string UploadData { get; set; }
        public string UploadDeleteData { get; set; }
        public string Status { get; set; }
        public DateTime? StatusSearchDateTime { get; set; }
        public string UploadID { get; set; }
        public string UpLoadSuccessful { get; set; }
        public string UploadErrorMessage { get; set; }
        public string Action { get; set; }
        /// <summary>
        /// The GV_ properties have no matching column in GetCGSSLogDistinctBySearch, so a row
        /// mapped from that query leaves them null until other code sets them.
        /// </summary>
        public string GV_ISUpload { get; set; }
        public string GV_UploadStauus { get; set; }
        public string GV_CanUploadStatusErrorMessage { get; set; }
        public string GV_CanUpload { get; set; }
    }//public class CGSSLogDistinctDTO
}//namespace CGSSDataTransfer.DAT
