using System.Threading.Tasks;
using Xunit;

[Collection("window")]
public class JobTests
{
    public JobTests() { Window.Reset(); }

    [Fact]
    public void OverviewFollowsTheStateAndEachRowMovesItOn()
    {
        Window.Run(async w =>
        {
            Assert.Equal("Setup not finished", w.Text("statusPill"));
            await w.Click("Install");
            Assert.Equal("Needs attention", w.Text("statusPill"));
            await w.Click("Start service");
            Assert.True(w.Snap.ServiceRunning);
            await w.Click("Show owner QR");
            Assert.Equal("active", w.Snap.Enrollment);
            await w.Click("Use this during sign-in");
            Assert.Equal("Ready for QR sign-in", w.Text("statusPill"));
        });
    }
}
