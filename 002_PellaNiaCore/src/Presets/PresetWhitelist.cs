/*
 * Builds the fixed catalogue of preset whitelist entries, one per common desktop program, grouped
 * under category labels such as 聊天, 浏览器, 办公, 影音, 输入法 and 工具. Each entry gives several independent
 * ways to recognise the same program: process file names, install-folder patterns ending in `*`,
 * installer file-name patterns, publisher keywords and signer keywords. None of these is a
 * certificate fingerprint, so the same keyword matches that program's files on any machine.
 * Nothing here does the matching; the lists are only data. Every entry is marked IsPreset, which
 * sets them apart from entries a user adds.
 */
using PellaNia.Core.Models;

namespace PellaNia.Core.Presets;

/// <summary>
/// 预设白名单：行业通用、跨地区翻之即用的 18 款常见软件。
/// 特征码放宽到"厂商关键词/签名关键词"维度（而非证书指纹），全世界哪个用户拥有同款软件都能命中。
/// </summary>
public static class PresetWhitelist
{
    /// <summary>
    /// The expression body builds a new list and new entry objects on every call, so one caller's
    /// changes to the result never reach another caller or a later call. The list holds exactly 18
    /// entries in a fixed order: four 聊天, three 浏览器, one 办公, four 影音, one 输入法, then five 工具. Every
    /// entry sets all five matching lists, and none is left empty. Each path pattern starts with
    /// `C:\`. Per-user install locations put `*` in place of the user-name segment, as in
    /// `C:\Users\*\AppData\Local\...`.
    /// </summary>
    public static List<WhitelistEntry> Build() => new List<WhitelistEntry>
    {
        // ===== 聊天 =====
        new()
        {
            // The Id values are the stable keys for these entries. Each is "preset-" plus a short
            // slug, and no two of the 18 Ids are the same. Name and Category are display text
            // only. Each list may hold several spellings or variants of one program. Here, for
            // example, five process names and both the WeChat and Weixin install folders lead to
            // the same entry. A new preset should follow the same pattern: a unique "preset-" Id,
            // IsPreset = true, and all five lists filled in.
            Id = "preset-wechat", Name = "微信", Category = "聊天", IsPreset = true,
            ProcessNames = new List<string> { "WeChat.exe", "Weixin.exe", "WeChatApp.exe", "WeChatAppEx.exe", "WeChatPlayer.exe" },
            PathPatterns = new List<string>
            {
                @"C:\Program Files\Tencent\WeChat\*",
                @"C:\Program Files\Tencent\Weixin\*",
                @"C:\Program Files (x86)\Tencent\WeChat\*",
                @"C:\Users\*\AppData\Local\Programs\Tencent\Weixin\*"
            },
            InstallerNamePatterns = new List<string> { "WeChatSetup*.exe", "WeixinSetup*.exe", "微信*.exe" },
            PublisherKeywords = new List<string> { "腾讯微信", "WeChat" },
            SignerKeywords = new List<string> { "Tencent", "腾讯" }
        },
        new()
        {
            Id = "preset-qq", Name = "QQ", Category = "聊天", IsPreset = true,
            ProcessNames = new List<string> { "QQ.exe", "QQExternal.exe" },
            PathPatterns = new List<string>
            {
                @"C:\Program Files\Tencent\QQNT\*",
                @"C:\Program Files (x86)\Tencent\QQ\*"
            },
            InstallerNamePatterns = new List<string> { "QQNT*.exe", "QQSetup*.exe" },
            PublisherKeywords = new List<string> { "腾讯QQ", "Tencent QQ" },
            SignerKeywords = new List<string> { "Tencent", "腾讯" }
        },
        new()
        {
            Id = "preset-dingtalk", Name = "钉钉", Category = "聊天", IsPreset = true,
            ProcessNames = new List<string> { "DingTalk.exe", "DingtalkLauncher.exe", "DingTalkUpdater.exe" },
            PathPatterns = new List<string>
            {
                @"C:\Program Files (x86)\DingTalk\*",
                @"C:\Users\*\AppData\Local\Programs\dingtalk\*"
            },
            InstallerNamePatterns = new List<string> { "DingTalk*.exe", "Dingtalk*.exe", "钉钉*.exe" },
            PublisherKeywords = new List<string> { "DingTalk", "钉钉" },
            SignerKeywords = new List<string> { "Alibaba", "阿里", "Taobao", "DingTalk" }
        },
        new()
        {
            Id = "preset-wemeet", Name = "腾讯会议", Category = "聊天", IsPreset = true,
            ProcessNames = new List<string> { "wemeetapp.exe" },
            PathPatterns = new List<string> { @"C:\Program Files\Tencent\WeMeet\*" },
            InstallerNamePatterns = new List<string> { "wemeet*.exe", "腾讯会议*.exe" },
            PublisherKeywords = new List<string> { "腾讯会议", "WeMeet" },
            SignerKeywords = new List<string> { "Tencent", "腾讯" }
        },

        // ===== 浏览器 =====
        new()
        {
            Id = "preset-edge", Name = "Microsoft Edge 浏览器", Category = "浏览器", IsPreset = true,
            ProcessNames = new List<string> { "msedge.exe", "MicrosoftEdgeUpdate.exe" },
            PathPatterns = new List<string>
            {
                @"C:\Program Files (x86)\Microsoft\Edge\*",
                @"C:\Program Files (x86)\Microsoft\EdgeCore\*",
                @"C:\Program Files (x86)\Microsoft\EdgeUpdate\*"
            },
            InstallerNamePatterns = new List<string> { "MicrosoftEdge*.exe", "MicrosoftEdgeWebView*.exe" },
            PublisherKeywords = new List<string> { "Microsoft Edge" },
            SignerKeywords = new List<string> { "Microsoft" }
        },
        new()
        {
            Id = "preset-chrome", Name = "Chrome 浏览器", Category = "浏览器", IsPreset = true,
            ProcessNames = new List<string> { "chrome.exe", "GoogleUpdate.exe" },
            PathPatterns = new List<string>
            {
                @"C:\Program Files\Google\Chrome\*",
                @"C:\Program Files (x86)\Google\Chrome\*",
                @"C:\Users\*\AppData\Local\Google\*"
            },
            InstallerNamePatterns = new List<string> { "ChromeSetup*.exe", "GoogleChrome*.exe" },
            PublisherKeywords = new List<string> { "Google Chrome", "Google LLC" },
            SignerKeywords = new List<string> { "Google" }
        },
        new()
        {
            Id = "preset-firefox", Name = "Firefox 浏览器", Category = "浏览器", IsPreset = true,
            ProcessNames = new List<string> { "firefox.exe" },
            PathPatterns = new List<string> { @"C:\Program Files\Mozilla Firefox\*" },
            InstallerNamePatterns = new List<string> { "Firefox Setup*.exe", "Firefox*.exe" },
            PublisherKeywords = new List<string> { "Mozilla" },
            SignerKeywords = new List<string> { "Mozilla" }
        },

        // ===== 办公/工具 =====
        new()
        {
            Id = "preset-wps", Name = "WPS Office", Category = "办公", IsPreset = true,
            ProcessNames = new List<string> { "wps.exe", "et.exe", "wpp.exe", "wpscloudsvr.exe", "wpsupdate.exe", "ksolaunch.exe" },
            PathPatterns = new List<string>
            {
                @"C:\Program Files\Kingsoft\*",
                @"C:\Program Files (x86)\Kingsoft\*",
                @"C:\Users\*\AppData\Local\Kingsoft\WPS Office\*"
            },
            InstallerNamePatterns = new List<string> { "WPS*.exe", "金山办公*.exe" },
            PublisherKeywords = new List<string> { "Kingsoft", "金山" },
            SignerKeywords = new List<string> { "Kingsoft", "金山" }
        },

        // ===== 影音娱乐 =====
        new()
        {
            Id = "preset-qqlive", Name = "腾讯视频", Category = "影音", IsPreset = true,
            ProcessNames = new List<string> { "QQLive.exe" },
            PathPatterns = new List<string>
            {
                @"C:\Program Files\Tencent\QQLive\*",
                @"C:\Program Files (x86)\Tencent\QQLive\*"
            },
            InstallerNamePatterns = new List<string> { "QQLive*.exe", "腾讯视频*.exe" },
            PublisherKeywords = new List<string> { "腾讯视频", "QQLive" },
            SignerKeywords = new List<string> { "Tencent", "腾讯" }
        },
        new()
        {
            Id = "preset-iqiyi", Name = "爱奇艺", Category = "影音", IsPreset = true,
            ProcessNames = new List<string> { "QyClient.exe", "IQIYI.exe", "iQIYI.exe" },
            PathPatterns = new List<string>
            {
                @"C:\Program Files (x86)\iQIYI Video\*",
                @"C:\Program Files\iQIYI Video\*"
            },
            InstallerNamePatterns = new List<string> { "iQIYI*.exe", "IQIYI*.exe", "爱奇艺*.exe" },
            PublisherKeywords = new List<string> { "iQIYI", "爱奇艺" },
            SignerKeywords = new List<string> { "iQIYI", "爱奇艺", "Qiyi" }
        },
        new()
        {
            Id = "preset-netease-music", Name = "网易云音乐", Category = "影音", IsPreset = true,
            ProcessNames = new List<string> { "cloudmusic.exe" },
            PathPatterns = new List<string> { @"C:\Program Files\Netease\CloudMusic\*" },
            InstallerNamePatterns = new List<string> { "cloudmusic*.exe", "网易云音乐*.exe" },
            PublisherKeywords = new List<string> { "Netease", "网易" },
            SignerKeywords = new List<string> { "NetEase", "网易" }
        },
        new()
        {
            Id = "preset-qqmusic", Name = "QQ音乐", Category = "影音", IsPreset = true,
            ProcessNames = new List<string> { "QQMusic.exe" },
            PathPatterns = new List<string> { @"C:\Program Files\Tencent\QQMusic\*" },
            InstallerNamePatterns = new List<string> { "QQMusic*.exe" },
            PublisherKeywords = new List<string> { "QQ音乐", "QQMusic" },
            SignerKeywords = new List<string> { "Tencent", "腾讯" }
        },

        // ===== 输入法 =====
        new()
        {
            Id = "preset-sogou", Name = "搜狗输入法", Category = "输入法", IsPreset = true,
            ProcessNames = new List<string> { "SogouImeBroker.exe", "SGTool.exe", "SogouExe.exe", "SGuard64.exe" },
            PathPatterns = new List<string> { @"C:\Program Files (x86)\SogouInput\*" },
            InstallerNamePatterns = new List<string> { "sogou*.exe", "搜狗*.exe" },
            PublisherKeywords = new List<string> { "Sogou", "搜狗" },
            SignerKeywords = new List<string> { "Sogou", "搜狗" }
        },

        // ===== 系统常驻工具 =====
        new()
        {
            Id = "preset-baidu-netdisk", Name = "百度网盘", Category = "工具", IsPreset = true,
            ProcessNames = new List<string> { "BaiduNetdisk.exe", "BaiduNetdiskHost.exe" },
            PathPatterns = new List<string>
            {
                @"C:\Program Files\baidu\BaiduNetdisk\*",
                @"C:\Program Files (x86)\baidu\BaiduNetdisk\*"
            },
            InstallerNamePatterns = new List<string> { "BaiduNetdisk*.exe", "百度网盘*.exe" },
            PublisherKeywords = new List<string> { "Baidu", "百度" },
            SignerKeywords = new List<string> { "Baidu", "百度" }
        },
        new()
        {
            Id = "preset-7zip", Name = "7-Zip 压缩工具", Category = "工具", IsPreset = true,
            ProcessNames = new List<string> { "7zFM.exe", "7zG.exe" },
            PathPatterns = new List<string> { @"C:\Program Files\7-Zip\*" },
            InstallerNamePatterns = new List<string> { "7z*.exe", "7-Zip*.exe" },
            PublisherKeywords = new List<string> { "Igor Pavlov" },
            SignerKeywords = new List<string> { "Igor Pavlov" }
        },
        new()
        {
            Id = "preset-winrar", Name = "WinRAR 压缩工具", Category = "工具", IsPreset = true,
            ProcessNames = new List<string> { "WinRAR.exe" },
            PathPatterns = new List<string>
            {
                @"C:\Program Files\WinRAR\*",
                @"C:\Program Files (x86)\WinRAR\*"
            },
            InstallerNamePatterns = new List<string> { "winrar*.exe", "rarwxd*.exe" },
            PublisherKeywords = new List<string> { "RARLAB" },
            SignerKeywords = new List<string> { "RARLAB", "Roshal", "win.rar" }
        },
        new()
        {
            Id = "preset-sunlogin", Name = "向日葵远程控制（守护人远程协助用）", Category = "工具", IsPreset = true,
            ProcessNames = new List<string> { "SunloginClient.exe", "SunloginRemote.exe" },
            PathPatterns = new List<string>
            {
                @"C:\Program Files\Oray\SunLogin\*",
                @"C:\Program Files (x86)\Oray\SunLogin\*"
            },
            InstallerNamePatterns = new List<string> { "SunloginClient*.exe", "向日葵*.exe", "Sunlogin*.exe" },
            PublisherKeywords = new List<string> { "Oray", "向日葵" },
            SignerKeywords = new List<string> { "Oray" }
        },
        new()
        {
            Id = "preset-todesk", Name = "ToDesk 远程控制（守护人远程协助用）", Category = "工具", IsPreset = true,
            ProcessNames = new List<string> { "ToDesk.exe" },
            PathPatterns = new List<string>
            {
                @"C:\Program Files\ToDesk\*",
                @"C:\Program Files (x86)\ToDesk\*"
            },
            InstallerNamePatterns = new List<string> { "ToDesk*.exe" },
            PublisherKeywords = new List<string> { "ToDesk" },
            SignerKeywords = new List<string> { "ToDesk", "有趣" }
        }
    };
}
