namespace FrontendWebApi.Models
{
    /// <summary>
    /// 任務狀態
    /// </summary>
    public enum OperationRecordStatusEnum :byte
    {
        /// <summary>
        /// 未完成
        /// </summary>
        NoneComplete = 0,

        /// <summary>
        /// 已完成
        /// </summary>
        Complete = 1,

        /// <summary>
        /// 未完成已過期
        /// </summary>
        NoneCompleteExpired = 2,

        /// <summary>
        /// 已完成已過期
        /// </summary>
        CompleteExpired = 3,

    }
}
