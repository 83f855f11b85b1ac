using System.Runtime.CompilerServices;

namespace AIPetDesktop.Shell.Assets.language;

/// <summary>
/// WPF 中使用多语言的资源类
/// </summary>
public class CultureResource
{
    /// <summary>
    /// 根据键获取当前语言的资源
    /// </summary>
    /// <param name="key"></param>
    public string this[string key]
    {
        get
        {
            // Returns null when the key is missing for the culture and its fallbacks.
            return language.ResourceManager.GetString(key, language.Culture);
        }
        // Setter does nothing; it exists only so XAML can use the indexer.
        set { }  // XAML 中会使用这个，所以必须添加
    }
}
