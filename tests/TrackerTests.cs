using System.Collections.Generic;
using HC_Google;
using Xunit;

public class TrackerTests
{
    [Fact]
    public void UserAgentIsWhatTheScriptWrote()
    {
        Assert.Equal("Mozilla/5.0 (X11; Linux) Mono.WebKit stand-in", new GoogleTracker("UA-1-1", "7").UserAgent);
    }

    [Fact]
    public void DataStringEncodesValuesBetweenAmpersands()
    {
        var values = new Dictionary<string, string> { { "a", "x y&z" }, { "b", "é" } };
        Assert.Equal("a=x+y%26z&b=%c3%a9", new GoogleTracker("UA-1-1", "7").GetDataString(values));
    }
}
