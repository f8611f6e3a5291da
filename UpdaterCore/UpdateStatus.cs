namespace UpdaterCore
{
    /// <summary>
    /// 更新状态
    /// </summary>
    public class UpdateStatus
    {
    }
}
