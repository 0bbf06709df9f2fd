using Elvidor.Statis;
using Xunit;

namespace Elvidor.Tests
{
    public class CompetingProcessTests
    {
        [Fact]
        public void NamesTheCompetingAssistantOfARunningProcess()
        {
            var helper = new ThirdProcessHelper();

            Assert.Equal("豌豆荚", helper.IsCompetingProcess("wandoujia2"));
            Assert.Equal("360手机助手", helper.IsCompetingProcess("360mobilemgr"));
            // A process that matches no known assistant gives string.Empty, not null.
            Assert.Equal(string.Empty, helper.IsCompetingProcess("explorer"));
        }

        [Fact]
        public void MatchesProcessNamesWithoutCaseAndKeepsEachOnce()
        {
            var item = new CompetingProcessItem();
            item.AppendItem("tadb");
            item.AppendItem("TADB");

            Assert.True(item.IsThirdProcess("TaDb"));
            // Names must match whole: the ".exe" suffix is not stripped before comparing.
            Assert.False(item.IsThirdProcess("tadb.exe"));
        }
    }
}
