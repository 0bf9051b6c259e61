/*
 * Runs one sample tracking session: prints the tracker's user agent, opens a section, sends one
 * hit of each kind, closes the section, and prints the message of any failure.
 */
using System;
using System.Threading;
using HC_Google;

class Program
{
    static void Main()
    {
        var tracker = new GoogleTracker("UA-12345-1", "555");
        Console.WriteLine(tracker.UserAgent);
        Action<Exception> fault = e => Console.WriteLine(e.Message);
        tracker.StartSection(fault);
        tracker.TrackPage("example.com", "/home", "Home", fault);
        tracker.TrackEvent("video", "play", "intro", "1", fault);
        tracker.EcommerceTransaction("T1", "Shop", "10.00", "2.00", "1.00", "EUR", fault);
        tracker.EcommerceItem("T1", "Book", "8.00", "1", "B-1", "Books", "EUR", fault);
        tracker.TrackSocial("like", "facebook", "/home", fault);
        tracker.TrackException("Sample error", false, fault);
        tracker.EndSection(fault);
        // Holds the process for three seconds so that late hit results can still reach the fault
        // action.
        Thread.Sleep(3000);
    }
}
