/*
 * Pairs an activation status with an optional expiry and maps it to a Chinese user message; the
 * fallback shows permanent activation when Expiry is null, otherwise the expiry in local time.
 */
using System;

namespace ActivationMarkup
{
    internal sealed record CloudLicense(ActivationStatus Status, DateTimeOffset? Expiry = null)
    {
        public string Message => Status switch
        {
            ActivationStatus.NotFound => "请粘贴发行方提供的云端卡密。",
            ActivationStatus.Invalid => "卡密或当前激活凭证无效，请重新输入卡密。",
            ActivationStatus.Expired => "授权已到期，请联系发行方续期。",
            ActivationStatus.Unverified => "这张卡密已在另一台电脑上激活。",
            ActivationStatus.Revoked => "授权已停用，请联系发行方。",
            ActivationStatus.Offline => "暂时无法连接授权服务，请检查网络后重试。",
            ActivationStatus.Valid => "验证次数过多，请稍后重试。",
            _ => Expiry is null ? "已激活 · 永久授权" : $"授权有效至 {Expiry.Value.ToLocalTime():yyyy-MM-dd HH:mm}"
        };
    }
}
