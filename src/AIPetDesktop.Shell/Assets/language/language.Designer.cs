using System.ComponentModel;
using System.Globalization;
using System.Resources;

namespace AIPetDesktop.Shell.Assets.language;

/// <summary>
/// 多语言强类型资源类
/// </summary>
[System.CodeDom.Compiler.GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
[System.Diagnostics.DebuggerNonUserCode]
internal class language
{
    private static ResourceManager resourceMan;
    private static CultureInfo resourceCulture;

    internal language()
    {
    }

    /// <summary>
    /// 资源管理器
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static ResourceManager ResourceManager
    {
        get
        {
            resourceMan ??= new ResourceManager("AIPetDesktop.Shell.Assets.language.language", typeof(language).Assembly);
            return resourceMan;
        }
    }

    /// <summary>
    /// 当前语言
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static CultureInfo Culture
    {
        get => resourceCulture;
        set => resourceCulture = value;
    }

    internal static string activity_center => ResourceManager.GetString("activity_center", resourceCulture);
    internal static string app_title_cn => ResourceManager.GetString("app_title_cn", resourceCulture);
    internal static string app_title_jp => ResourceManager.GetString("app_title_jp", resourceCulture);
    internal static string AppName => ResourceManager.GetString("AppName", resourceCulture);
    internal static string are_you_sure => ResourceManager.GetString("are_you_sure", resourceCulture);
    internal static string cancel => ResourceManager.GetString("cancel", resourceCulture);
    internal static string cancel_and_exit => ResourceManager.GetString("cancel_and_exit", resourceCulture);
    internal static string chat => ResourceManager.GetString("chat", resourceCulture);
    internal static string continue_updating => ResourceManager.GetString("continue_updating", resourceCulture);
    internal static string dialog_display_exception => ResourceManager.GetString("dialog_display_exception", resourceCulture);
    internal static string dialog_display_failed => ResourceManager.GetString("dialog_display_failed", resourceCulture);
    internal static string discover_the_new_version => ResourceManager.GetString("discover_the_new_version", resourceCulture);
    internal static string display_dialog => ResourceManager.GetString("display_dialog", resourceCulture);
    internal static string error => ResourceManager.GetString("error", resourceCulture);
    internal static string exit => ResourceManager.GetString("exit", resourceCulture);
    internal static string hide_ball_subtitle => ResourceManager.GetString("hide_ball_subtitle", resourceCulture);
    internal static string hide_pet_subtitle => ResourceManager.GetString("hide_pet_subtitle", resourceCulture);
    internal static string home => ResourceManager.GetString("home", resourceCulture);
    internal static string i_know => ResourceManager.GetString("i_know", resourceCulture);
    internal static string icon_load_failed => ResourceManager.GetString("icon_load_failed", resourceCulture);
    internal static string if_you_encounter_problems_with_the_update => ResourceManager.GetString("if_you_encounter_problems_with_the_update", resourceCulture);
    internal static string it_is_currently_the_latest_version => ResourceManager.GetString("it_is_currently_the_latest_version", resourceCulture);
    internal static string login => ResourceManager.GetString("login", resourceCulture);
    internal static string minimize => ResourceManager.GetString("minimize", resourceCulture);
    internal static string multimedia_from => ResourceManager.GetString("multimedia_from", resourceCulture);
    internal static string muted => ResourceManager.GetString("muted", resourceCulture);
    internal static string No => ResourceManager.GetString("No", resourceCulture);
    internal static string notice => ResourceManager.GetString("notice", resourceCulture);
    internal static string open_the_main_interface => ResourceManager.GetString("open_the_main_interface", resourceCulture);
    internal static string rapid_install => ResourceManager.GetString("rapid_install", resourceCulture);
    internal static string retry => ResourceManager.GetString("retry", resourceCulture);
    internal static string share_app_screen => ResourceManager.GetString("share_app_screen", resourceCulture);
    internal static string show_method_exception => ResourceManager.GetString("show_method_exception", resourceCulture);
    internal static string show_method_failed => ResourceManager.GetString("show_method_failed", resourceCulture);
    internal static string switch_to_pet => ResourceManager.GetString("switch_to_pet", resourceCulture);
    internal static string switch_to_suspended_ball => ResourceManager.GetString("switch_to_suspended_ball", resourceCulture);
    internal static string the_accountIs_already_signed_in_on_another_device => ResourceManager.GetString("the_accountIs_already_signed_in_on_another_device", resourceCulture);
    internal static string the_current_process_already_exists => ResourceManager.GetString("the_current_process_already_exists", resourceCulture);
    internal static string the_update_failed => ResourceManager.GetString("the_update_failed", resourceCulture);
    internal static string the_update_is_complete => ResourceManager.GetString("the_update_is_complete", resourceCulture);
    internal static string this_update_is_important => ResourceManager.GetString("this_update_is_important", resourceCulture);
    internal static string update_now => ResourceManager.GetString("update_now", resourceCulture);
    internal static string vlm_playback => ResourceManager.GetString("vlm_playback", resourceCulture);
    internal static string wake_up_ball_subtitle => ResourceManager.GetString("wake_up_ball_subtitle", resourceCulture);
    internal static string wake_up_pet_subtitle => ResourceManager.GetString("wake_up_pet_subtitle", resourceCulture);
    internal static string webview2_autoinstall_tip => ResourceManager.GetString("webview2_autoinstall_tip", resourceCulture);
    internal static string Yes => ResourceManager.GetString("Yes", resourceCulture);
    internal static string you_can_go_to_download_the_latest_version => ResourceManager.GetString("you_can_go_to_download_the_latest_version", resourceCulture);
}
