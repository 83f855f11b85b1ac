namespace AIPetDesktop.Shell.Controls;

/// <summary>
/// 弹窗类型
/// </summary>
public enum DialogType
{
    /// <summary>
    /// 权限
    /// </summary>
    Permission,
    /// <summary>
    /// 成功
    /// </summary>
    Success,
    /// <summary>
    /// 警告
    /// </summary>
    Warning
}
