using System.Collections.Generic;

namespace PellaNia.Core.Cloud;

/// <summary>
/// AI 结构化评估结果。固定字段，保证流程可控：
/// 模型只负责分类与解释；本系统不执行任何模型返回的操作指令。
/// </summary>
public sealed record AiSafetyAssessment
{
    /// <summary>low / medium / high。</summary>
    public string RiskLevel { get; init; } = "medium";

    /// <summary>授权 / 强烈提醒 / 需核实。</summary>
    public string RiskBadge { get; init; } = "需核实";

    /// <summary>一句话结论。</summary>
    public string ShortVerdict { get; init; } = "";

    /// <summary>软件类别，如"办公通讯"、"游戏启动器"。</summary>
    public string SoftwareCategory { get; init; } = "";

    /// <summary>这个软件/文件大概做什么。</summary>
    public string WhatItDoes { get; init; } = "";

    /// <summary>最关键的判断理由（最多几条）。</summary>
    public List<string> Reasons { get; init; } = new();

    /// <summary>给家人的操作建议。</summary>
    public string ElderTip { get; init; } = "";

    /// <summary>特别提醒，如"如果有人远程让你点确认"。</summary>
    public string ScamWarning { get; init; } = "";

    /// <summary>依据附带的来源名（证书/来源/VirusTotal/AI 分类…），供审计与展示。</summary>
    public List<string> Sources { get; init; } = new();

    /// <summary>
    /// 评估来源，用于安装报告里诚实显示"这次是谁给的结论"，默认 rule_fallback。
    /// 是内部标记，发给家人的每一句话里绝不出现这些词。
    /// </summary>
    public string AssessmentSource { get; init; } = "rule_fallback";

    /// <summary>是哪个模型给出的（如 qwen-plus）；兜底时为空。</summary>
    public string Model { get; init; } = "";

    /// <summary>生成时间。</summary>
    public System.DateTime GeneratedAtUtc { get; init; } = System.DateTime.UtcNow;

    /// <summary>评估状态：ai_success / ai_fallback_timeout / ai_fallback_non_json / ai_fallback_error / default_fallback。</summary>
    public string AssessmentStatus { get; init; } = "";

    /// <summary>兜底原因（非 ai_success 时）：超时（已等 Xs）/ AI 返回内容不符合结构化格式 / 网络或连接错误。</summary>
    public string FallbackReason { get; init; } = "";

    /// <summary>知识库收录的官方软件名（知识直达时，用于丰富报告）。</summary>
    public string OfficialSoftwareName { get; init; } = "";

    /// <summary>知识库收录的官方网址（知识直达时，用于丰富报告）。</summary>
    public string OfficialWebsiteUrl { get; init; } = "";

    /// <summary>
    /// 本次评估实际命中的信任规则名（内部字段，绝不发给家人），
    /// 供诊断精确区分是哪一条规则给出的结论。
    /// </summary>
    public List<string> TriggeredRules { get; init; } = new();
}
