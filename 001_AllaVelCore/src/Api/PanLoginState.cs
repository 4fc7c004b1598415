/*
 * Lets a client say whether a failed check really lost the login. Unknown builds the not-lost case
 * and puts in a stock reason when the text is null or empty.
 */
namespace AllaVel.Core.Api
{
    /// <summary>网盘客户端能说清自己的登录态时实现它（校验失败后 UI 据此决定要不要清账号卡）。</summary>
    public interface IPanLoginStateSource
    {
        PanLoginState LoginState { get; }
    }

    /// <summary>一次登录校验的结论：NeedsRelogin 为 true 才是登录态真的失效；否则只是暂时判断不了。</summary>
    public sealed class PanLoginState
    {
        public bool NeedsRelogin { get; set; }
        public string Reason { get; set; }

        /// <summary>说不清（网络、服务端临时故障等）：不当作登录失效。</summary>
        public static PanLoginState Unknown(string reason)
            => new PanLoginState { NeedsRelogin = false, Reason = string.IsNullOrEmpty(reason) ? "登录态暂时核验不了" : reason };
    }
}
