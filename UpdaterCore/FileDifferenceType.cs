namespace UpdaterCore
{
    /// <summary>
    /// 文件差异类型
    /// </summary>
    public enum FileDifferenceType
    {
        /// <summary>
        /// 无变化
        /// </summary>
        Equal,
        /// <summary>
        /// 新增
        /// </summary>
        Add,
        /// <summary>
        /// 更新
        /// </summary>
        Update,
        /// <summary>
        /// 删除
        /// </summary>
        Remove,
        /// <summary>
        /// 检查存在
        /// </summary>
        Execute,
    }
}
