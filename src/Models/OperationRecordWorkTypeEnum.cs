namespace FrontendWebApi.Models
{
    /// <summary>
    /// 工作類型
    /// </summary>
    public enum OperationRecordWorkTypeEnum : byte
    {
        /// <summary>
        /// 清掃
        /// </summary>
        Clearn = 0,
        
        /// <summary>
        /// 檢查
        /// </summary>
        Inspection = 1,

        /// <summary>
        /// 修復
        /// </summary>
        Fix = 2
    }
}
