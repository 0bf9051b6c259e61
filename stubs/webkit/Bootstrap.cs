// Stand-in for the Windows battery query behind SystemInformation.PowerStatus: Mono's X11 driver, with the battery read from /sys.
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using HarmonyLib;

public static class Bootstrap
{
    public static object CreateInstance()
    {
        var forms = typeof(Form).Assembly;
        new Harmony("mono-webkit").Patch(AccessTools.PropertyGetter(forms.GetType("System.Windows.Forms.XplatUIDriver"), "PowerStatus"), new HarmonyMethod(typeof(Bootstrap), nameof(ReadPowerStatus)));
        return AccessTools.Method(forms.GetType("System.Windows.Forms.XplatUIX11"), "GetInstance").Invoke(null, null);
    }

    private static bool ReadPowerStatus(ref PowerStatus __result)
    {
        var battery = Directory.GetDirectories("/sys/class/power_supply").FirstOrDefault(d => File.ReadAllText(d + "/type").Trim() == "Battery");
        var percent = battery == null ? 1f : int.Parse(File.ReadAllText(battery + "/capacity")) / 100f;
        var status = battery == null ? BatteryChargeStatus.NoSystemBattery : percent > 0.66f ? BatteryChargeStatus.High : percent < 0.33f ? BatteryChargeStatus.Low : 0;
        // Both lifetimes are always -1 and the line status is Unknown here, whereas Windows
        // reports the real AC state.
        __result = (PowerStatus)Activator.CreateInstance(typeof(PowerStatus), AccessTools.all, null, new object[] { status, -1, percent, -1, PowerLineStatus.Unknown }, null);
        return false;
    }
}
