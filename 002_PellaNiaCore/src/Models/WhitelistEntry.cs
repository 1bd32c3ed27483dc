/*
 * Whitelist entry holding match lists (process names, paths, installer names, publisher and signer
 * keywords) and display fields; InstallerAllowed decides whether a matching installer is allowed.
 */
namespace PellaNia.Core.Models;



/// <summary>


/// 白名单条目:用户与 AI 两端共用的"静音参考列表"。定义命中规则与 UI 展示说明,


/// 最后能否"直接放行"仍受用户自有开关（AutoAllowWhitelistedInstallers）+ 本条目 AllowInstall 约束。


/// </summary>



public sealed class WhitelistEntry



{



    /// <summary>
    /// Defaults to a fresh Guid written as 32 hex digits without hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");





    public string Name { get; set; } = "";





    public string? Category { get; set; }







    // ── 命中规则



    public List<string> ProcessNames { get; set; } = new();





    public List<string> PathPatterns { get; set; } = new();





    public List<string> InstallerNamePatterns { get; set; } = new();



    public List<string> PublisherKeywords { get; set; } = new();





    public List<string> SignerKeywords { get; set; } = new();





    // ── 展示与放行



    public bool IsPreset { get; set; }





    /// 放行行为(命中此条目后若子进程/安装包也是它):null=跟随用户"静默略过已知安全安装"开关



    public bool? AllowInstall { get; set; }





    public string? Note { get; set; }







    public bool InstallerAllowed(AppConfig config)



    {



        // An explicit true or false on the entry overrides the user setting; only null defers to
        // AutoAllowWhitelistedInstallers.
        return AllowInstall ?? config.AutoAllowWhitelistedInstallers;



    }



}
