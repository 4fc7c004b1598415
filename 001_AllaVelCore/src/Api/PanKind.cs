/*
 * Drive kinds with fixed numbers. Aliases share a value, so UC, UcDrive and UcNetdisk all equal Uc
 * (1) and match the same switch case.
 */
namespace AllaVel.Core.Api
{
    /// <summary>网盘种类。数值即账号文件夹、续传记录里存的 panKind（见 AccountStore.KindDir、ResumePolicy）。</summary>
    public enum PanKind
    {
        Quark = 0,
        Uc = 1,
        UC = Uc,
        UcDrive = Uc,
        UcNetdisk = Uc,
        Aliyun = 2,
        Ali = Aliyun,
        Alipan = Aliyun,
        Xunlei = 3,
        Thunder = Xunlei,
        Baidu = 4,
        Pan115 = 5,
        Pan123 = 6,
        None = -1,
    }
}
