/*
 * Runs one breath test from the command line. The hex arguments give the serial and the frames
 * that a simulated Ocigo answers with, and the chosen platform's scanner finds it. Each step
 * awaits the one before, since the device must be found and connected before its characteristics
 * are read. The test ends on Error, or on Result once Measure has a value, and this is raced
 * against a ten-second timeout.
 */
using System;
using System.Linq;
using System.Threading.Tasks;

namespace ObviVik.Devices.Example
{
    /// <summary>
    /// Runs a breath test on one simulated Ocigo through the chosen platform's scanner, doing an
    /// app's part: find, connect, serial number, use count, battery, then the test to its end.
    /// </summary>
    static class Program
    {
        const string USAGE = "usage: dotnet run --project example -- <ios|android> <serial-hex> <frame-hex>...";

        static async Task<int> Main(string[] args)
        {
            // Fewer than three arguments means no frame was given; for example, 'ios 01' prints
            // the usage and exits with 2.
            if (args.Length < 3 || (args[0] != "ios" && args[0] != "android"))
            {
                Console.WriteLine(USAGE);
                return 2;
            }

            // FromHexString throws FormatException on an odd length or a non-hex character, so bad
            // hex ends the run with an exception rather than the usage text.
            var serial = Convert.FromHexString(args[1]);
            var frames = args.Skip(2).Select(Convert.FromHexString).ToArray();
            IBreathalyzerScanner scanner;
            if (args[0] == "ios")
            {
                SimulatedOcigo.PutInRangeOfIos(serial, frames);
                scanner = new iOS.BreathalyzerScanner();
            }
            else
            {
                SimulatedOcigo.PutInRangeOfAndroid(serial, frames);
                scanner = new Droid.BreathalyzerScanner();
            }

            Console.WriteLine($"IsBluetoothEnabled: {scanner.IsBluetoothEnabled}");
            var device = await scanner.StartAndGetDevice();
            await device.Connect();
            Console.WriteLine($"Brand: {device.Brand}");
            Console.WriteLine($"Serial number: {await device.GetSerialNumber()}");
            Console.WriteLine($"Use count: {(await device.ReadUseCount())?.ToString() ?? "none"}");
            Console.WriteLine($"CheckBatteryLevel: {await device.CheckBatteryLevel()}, BatteryLevel: {device.BatteryLevel}");

            var ended = new TaskCompletionSource<bool>();
            // Attached before StartBreathalyzerProcess, so no state change it causes is missed.
            device.PropertyChanged += (sender, e) =>
            {
                if (e.PropertyName == nameof(device.State))
                    Console.WriteLine($"State: {device.State}");

                // The driver sets State before Measure, so a result ends once its Measure is in.
                if (device.State == States.Error || (device.State == States.Result && device.Measure.HasValue))
                    ended.TrySetResult(true);
            };
            await device.StartBreathalyzerProcess();
            // Any winner other than ended.Task means the delay finished first.
            if (await Task.WhenAny(ended.Task, Task.Delay(TimeSpan.FromSeconds(10))) != ended.Task)
            {
                Console.WriteLine("Neither Result nor Error came within 10 seconds.");
                return 1;
            }

            Console.WriteLine($"Measure: {device.Measure}, Error: {device.Error}");
            await device.Disconnect();
            Console.WriteLine($"IsConnected: {device.IsConnected}");
            return 0;
        }
    }
}
