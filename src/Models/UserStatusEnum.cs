namespace FrontendWebApi.Models
{
    /// <summary>
    /// 使用者狀態
    /// </summary>
    public enum UserStatusEnum : byte
    {
        /// <summary>
        /// 停權
        /// </summary>
        Suspend = 0,
        
        /// <summary>
        /// 正常
        /// </summary>
        Normal = 1
    }
}
