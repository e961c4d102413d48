using App.Grpc.Protobuf.Common.v1.DTO;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace CustomSharedLib.DocumentLogInfo.Contract
{
    /// <summary>
    /// One change event recorded on a document, with who made it, when, the action type, and the
    /// changed fields.
    /// </summary>
    public record DocumentLogRecordResult
    {
        /// <summary>
        /// شناسه کاربر
        /// </summary>
        public string? UserId { get; set; }

        /// <summary>
        /// زمان تغییر
        /// </summary>
        public DateTime ActionTime { get; set; }

        /// <summary>
        /// I = Insert  ,U = Update  ,D = Delete
        /// </summary>
        public string ActionType { get; set; }
        /// <summary>
        /// نام سند
        /// </summary>
        public string? LogHeader { get; set; }

        /// <summary>
        /// شماره شناسه سند موجودیت اصلی
        /// </summary>
        public string? RecordFlag { get; set; }

        /// <summary>
        /// لیست فیلد های تغییر یافته سند
        /// </summary>
        public List<LogPropertyResult> LogProps { get; set; }


        /// <summary>
        /// شرح تغییرات
        /// </summary>
        public string? Discription { get; set; }

    }
    public record LogPropertyResult
    {
        /// <summary>
        /// نام پراپرتی اطلاعات
        /// </summary>
        public string PropertyName { get; set; }
        /// <summary>
        /// مقدار قبل از تغییر
        /// </summary>
        public string? OldVal { get; set; }
        /// <summary>
        /// مقدار بعد از تغییر
        /// </summary>
        public string? NewVal { get; set; }

    }
    /// <summary>
    /// One page of change records together with the shared paging data.
    /// </summary>
    public record GetPageDocumentLogRecordResult(
                                   List<DocumentLogRecordResult> Items,
                                   CommonPageInfoResDto PageInfo);
}
