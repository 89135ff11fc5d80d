// Does the platform's part through the stand-in in stubs/: puts SyvaTro on a chart of bars read from
// a file, with settings as the indicator dialog takes them, and prints what the chart then holds.
// dotnet run --project example -- <bars.csv> <period type> <period value> <tick size> [Property=Value ...]
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.Indicators;

CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
if (args.Length < 4)
{
    Console.Error.WriteLine("usage: <bars.csv> <Minute|Day|Week|Month|Tick|Second> <value> <tick size> [Property=Value ...]");
    return 2;
}

SyvaTro indicator = new SyvaTro();
indicator.SetState(State.SetDefaults);
foreach (string setting in args.Skip(4))
{
    string[] pair = setting.Split('=', 2);
    try
    {
        if (pair.Length != 2) throw new ArgumentException(setting + ": not Property=Value");
        indicator.SetProperty(pair[0], pair[1]);
    }
    catch (ArgumentException ex)
    {
        Console.Error.WriteLine(ex.Message);
        return 2;
    }
}

indicator.Load(new BarsPeriod { BarsPeriodType = Enum.Parse<BarsPeriodType>(args[1]), Value = int.Parse(args[2]) }, double.Parse(args[3]));
foreach (string line in File.ReadLines(args[0]).Skip(1))
{
    string[] f = line.Split(',');
    indicator.AddBar(DateTime.ParseExact(f[0], "yyyy-MM-dd HH:mm:ss", null), double.Parse(f[1]), double.Parse(f[2]), double.Parse(f[3]), double.Parse(f[4]));
}
indicator.SetState(State.Terminated);

foreach (DrawObject d in indicator.DrawObjects.Values) Console.WriteLine(d);
return 0;
