using Xunit;
namespace Elvidor.Tests {
public class ProbeTests {
  [Fact] public void Probe() {
    var j = Elvidor.JobCenter.Internal.AppJob.BuildOnline2("x","http://a","/tmp/a","p",1,"d","http://i",1);
    Assert.NotNull(j);
  }
}}
