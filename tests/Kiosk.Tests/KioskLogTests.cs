using Elmevik.Services;
using Xunit;

namespace Elmevik.Tests;

public class KioskLogTests
{
    [Fact]
    public void BufferKeepsTheNewest250Entries()
    {
        for (int i = 0; i < 300; i++) KioskLog.i("Test", "entry " + i);

        var logs = KioskLog.GetAllLogs();
        Assert.Equal(250, logs.Count);
        Assert.Equal("entry 50", logs[0].Message);
        Assert.Equal("entry 299", logs[^1].Message);
    }
}
