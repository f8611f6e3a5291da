namespace UpdaterCore
{
    /// <summary>
    /// 错误信息的 JSON 包装器
    /// </summary>
    public class ErrorMessage
    {
        /// <summary>
        /// 错误信息
        /// </summary>
        public string? Message { get; set; }
    }
}
