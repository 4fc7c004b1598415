/*
 * Table-driven tests check how pasted share text becomes a structured share reference. The first
 * theory runs PanUrlParser.Parse on links for every supported drive and checks the drive kind,
 * share id, passcode and starting folder id. The passcode can come from a query parameter or from
 * text after the URL, and the starting folder from the path or the fragment. The second theory
 * runs the looser ShareUrlParser, PanUrlParser and ShareCommandResolver on the same text to show
 * where they agree and where they differ.
 */
using AllaVel.Core.Api;
using AllaVel.Providers.Shared;
using Xunit;

namespace AllaVel.Tests.Providers
{
    public class QuarkUrlParserTests
    {
        [Theory]
        [InlineData("https://pan.quark.cn/s/3f9a1b2c4d5e", PanKind.Quark, "3f9a1b2c4d5e", "", "")]
        [InlineData("看看 https://pan.quark.cn/s/3f9a1b2c4d5e#/list/share/aa11-一级/bb22-二级 提取码：k8Z2", PanKind.Quark, "3f9a1b2c4d5e", "k8Z2", "bb22")]
        [InlineData("pan.quark.cn/s/3f9a1b2c4d5e/cc33", PanKind.Quark, "3f9a1b2c4d5e", "", "cc33")]
        [InlineData("https://drive.uc.cn/s/0a1b2c3d4e5f?public=1", PanKind.Uc, "0a1b2c3d4e5f", "", "")]
        [InlineData("提取码: 9k2m 链接：https://www.alipan.com/s/XyZ789/folder/6543abcd", PanKind.Aliyun, "XyZ789", "9k2m", "6543abcd")]
        [InlineData("https://pan.xunlei.com/s/VNab-Def?pwd=x7y8#", PanKind.Xunlei, "VNab-Def", "x7y8", "")]
        [InlineData("https://pan.baidu.com/s/1AbCdEf?pwd=ab12", PanKind.Baidu, "1AbCdEf", "ab12", "")]
        [InlineData("https://www.123pan.com/s/abcd-EfGh", PanKind.Pan123, "abcd-EfGh", "", "")]
        [InlineData("https://115cdn.com/s/sw1abc?password=k9k9", PanKind.Pan115, "sw1abc", "k9k9", "")]
        public void PanUrlParser_KnowsEachDrive(string text, PanKind kind, string id, string passcode, string startFid)
        {
            PanShareRef r = PanUrlParser.Parse(text);
            Assert.Equal(kind, r.Kind);
            Assert.Equal(id, r.ShareId);
            Assert.Equal(passcode, r.Passcode);
            Assert.Equal(startFid, r.StartFid);
            // Even scheme-less input, as in the bare pan.quark.cn row, must give a RawUrl that
            // starts with https.
            Assert.StartsWith("https://", r.RawUrl);
        }

        [Theory]
        [InlineData("https://example.com/s/abc123", "abc123", null, false, false)]
        [InlineData("https://pan.quark.cn/", null, null, false, false)]
        [InlineData("随便一段话", null, null, false, false)]
        [InlineData("", null, null, false, false)]
        [InlineData("复制这段 /~Ab12Cd~:/ 打开夸克", null, "Ab12Cd", false, true)]
        [InlineData("/~Ab12Cd~:/ https://pan.quark.cn/s/3f9a1b2c4d5e", "3f9a1b2c4d5e", null, true, true)]
        public void ShareUrlParser_LooseIdOrShareCode(string text, string pwdId, string kouling, bool knownDrive, bool looksLikeCommand)
        {
            ShareUrlInfo info = ShareUrlParser.Parse(text);
            Assert.Equal(pwdId, info.PwdId);
            // IsKouling must be true exactly when Kouling is non-null.
            Assert.Equal(kouling != null, info.IsKouling);
            Assert.Equal(kouling, info.Kouling);
            Assert.Equal(knownDrive, PanUrlParser.Parse(text) != null);
            Assert.Equal(looksLikeCommand, ShareCommandResolver.LooksLikeCommand(text));
        }
    }
}
