/*
 * Checks each tracker call end to end. A test routes requests through a proxy at port 8098, where
 * a static Collect listens, sends a hit, waits up to five seconds for it and compares chosen
 * fields. All tests share that listener and one tracker.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;
using HC_Google;
using Xunit;

public class TrackerTests
{
    private static Collect collect = new Collect(8098);
    private static GoogleTracker tracker = new GoogleTracker("UA-1-1", "7");

    /// <summary>
    /// Only keys named in expected are compared, so extra fields pass and a missing one fails as
    /// null. Setting the proxy here undoes the dead port left by the fault test.
    /// </summary>
    private static NameValueCollection AssertHit(string expected, Action<GoogleTracker> send)
    {
        WebRequest.DefaultWebProxy = new WebProxy("localhost", 8098);
        send(tracker);
        var hit = collect.Receive(5000);
        var values = HttpUtility.ParseQueryString(expected);
        foreach (string key in values)
        {
            Assert.Equal(values[key], hit[key]);
        }
        return hit;
    }

    [Fact]
    public void UserAgentIsWhatTheScriptWrote()
    {
        Assert.Equal("Mozilla/5.0 (X11; Linux) Mono.WebKit stand-in", tracker.UserAgent);
    }

    [Fact]
    public void DataStringEncodesValuesBetweenAmpersands()
    {
        var values = new Dictionary<string, string> { { "a", "x y&z" }, { "b", "é" } };
        // A space becomes +, & becomes %26, and é becomes its UTF-8 bytes in lowercase hex.
        Assert.Equal("a=x+y%26z&b=%c3%a9", tracker.GetDataString(values));
    }

    [Fact]
    public void EveryHitCarriesBaseValuesAndUserAgent()
    {
        var screen = Screen.PrimaryScreen.Bounds;
        // On a 1920 by 1080 screen, sr must read 1920x1080.
        var hit = AssertHit("v=1&tid=UA-1-1&cid=7&ul=" + CultureInfo.CurrentUICulture.Name + "&sr=" + screen.Width + "x" + screen.Height, t => t.StartSection());
        Assert.Equal(tracker.UserAgent, hit["User-Agent"]);
    }

    [Fact]
    public void TrackEvent()
    {
        AssertHit("t=event&ec=c&ea=a&el=l&ev=5", t => t.TrackEvent("c", "a", "l", "5"));
        var hit = AssertHit("t=event", t => t.TrackEvent("c", "a", null, null));
        // Passes only if el and ev are both absent.
        Assert.Null(hit["el"] ?? hit["ev"]);
    }

    [Fact]
    public void TrackPage()
    {
        AssertHit("t=pageview&dh=h&dp=/p&dt=T", t => t.TrackPage("h", "/p", "T"));
    }

    [Fact]
    public void EcommerceTransaction()
    {
        AssertHit("t=transaction&ti=1&ta=a&tr=9&ts=2&tt=1&cu=EUR", t => t.EcommerceTransaction("1", "a", "9", "2", "1", "EUR"));
    }

    [Fact]
    public void EcommerceItem()
    {
        AssertHit("t=item&ti=1&in=n&ip=3&iq=2&ic=c&iv=v&cu=EUR", t => t.EcommerceItem("1", "n", "3", "2", "c", "v", "EUR"));
    }

    [Fact]
    public void TrackSocial()
    {
        AssertHit("t=social&sa=like&sn=net&st=/x", t => t.TrackSocial("like", "net", "/x"));
    }

    [Fact]
    public void TrackException()
    {
        AssertHit("t=exception&exd=boom&exf=1", t => t.TrackException("boom", true));
        // A false fatal flag must be sent as exf=0.
        AssertHit("exf=0", t => t.TrackException("boom", false));
    }

    [Fact]
    public void Sections()
    {
        AssertHit("sc=start", t => t.StartSection());
        AssertHit("sc=end", t => t.EndSection());
    }

    [Fact]
    public void FailedUploadReachesFaultAction()
    {
        // Nothing listens on 8097, so the upload fails and the fault action must fire within five
        // seconds.
        WebRequest.DefaultWebProxy = new WebProxy("localhost", 8097);
        var fault = new TaskCompletionSource<Exception>();
        tracker.TrackPage("h", "/p", "T", e => fault.SetResult(e));
        Assert.True(fault.Task.Wait(5000));
    }
}
