using System;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using NinjaTrader.Data;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.Indicators;
using Xunit;

public class SyvaTroTests
{
    private const string Zone = "SyvaTro_S1_1";

    // Bars 0 and 1 (with the next bar they would leave a gap from 99.25 to 99.75), then three rising
    // candles that leave a bullish gap from 100.5 to 101.5 at 09:35, and one bar above it at 09:36.
    private static readonly double[][] Bullish =
    {
        B(99, 99.25, 98.75, 99), B(99.25, 100, 99, 99.75),
        B(100, 100.5, 99.75, 100.25), B(100.25, 101.75, 100.25, 101.5), B(101.5, 102.25, 101.5, 102), B(102, 102.5, 101.75, 102.25)
    };

    // A close below the bullish gap, a bar back up into it, a close above its upper edge.
    private static readonly double[] Break = B(102, 102, 100, 100.25);
    private static readonly double[] Retest = B(100.25, 100.75, 100, 100.25);
    private static readonly double[] Above = B(100.25, 101.75, 100.25, 101.75);

    private static double[] B(double open, double high, double low, double close) { return new[] { open, high, low, close }; }

    private static double[][] Flat(params double[] prices) { return prices.Select(p => B(p, p + 0.25, p - 0.25, p)).ToArray(); }

    private static double[][] With(double[][] bars, params double[][] more) { return bars.Concat(more).ToArray(); }

    // Prices turned over around 100, so that a bullish gap becomes a bearish one.
    private static double[][] Mirror(double[][] bars) { return bars.Select(b => B(200 - b[0], 200 - b[2], 200 - b[1], 200 - b[3])).ToArray(); }

    // Each case as it is and mirrored.
    private static readonly Func<double[][], double[][]>[] BothSides = { b => b, Mirror };

    private static DateTime T(int hour, int minute) { return new DateTime(2026, 1, 5, hour, minute, 0); }

    // The platform's part, as the example does it: defaults, settings, the chart with tick size 0.25,
    // closed bars one period apart from 09:30 (one minute apart on a tick chart), Terminated.
    private static SyvaTro Chart(BarsPeriodType type, int value, double[][] bars, Action<SyvaTro> settings = null)
    {
        SyvaTro s = new SyvaTro();
        s.SetState(State.SetDefaults);
        settings?.Invoke(s);
        Load(s, type, value, bars);
        s.SetState(State.Terminated);
        return s;
    }

    private static void Load(SyvaTro s, BarsPeriodType type, int value, double[][] bars)
    {
        s.Load(new BarsPeriod { BarsPeriodType = type, Value = value }, 0.25);
        int step = type == BarsPeriodType.Minute ? value : type == BarsPeriodType.Day ? 1440 * value : 1;
        for (int i = 0; i < bars.Length; i++)
            s.AddBar(T(9, 30).AddMinutes(step * (i + 1)), bars[i][0], bars[i][1], bars[i][2], bars[i][3]);
    }

    private static SyvaTro M1(double[][] bars, Action<SyvaTro> settings = null) { return Chart(BarsPeriodType.Minute, 1, bars, settings); }

    private static string[] Texts(SyvaTro s) { return s.DrawObjects.Values.Where(d => d.Kind == "Text").Select(d => d.Text).Distinct().OrderBy(t => t).ToArray(); }

    [Fact]
    public void LoadedOnAMinuteChartItDrawsABullishFvg()
    {
        Assert.Equal(new[]
        {
            "Line SyvaTro_S1_1_DN 2026-01-05 09:31 -> 2026-01-05 09:36 100.5 -> 100.5 LimeGreen opacity 1 Dash width 1",
            "Line SyvaTro_S1_1_MID 2026-01-05 09:31 -> 2026-01-05 09:36 101 -> 101 Gold opacity 1 DashDot width 1",
            "Rectangle SyvaTro_S1_1_RECT 2026-01-05 09:31 -> 2026-01-05 09:36 101.5 -> 100.5 Transparent opacity 1 fill LimeGreen 12%",
            "Text SyvaTro_S1_1_TXT 2026-01-05 09:36 -> 2026-01-05 09:36 101.75 -> 101.75 LimeGreen opacity 1 \"FVG M1\" size 12 Right",
            "Line SyvaTro_S1_1_UP 2026-01-05 09:31 -> 2026-01-05 09:36 101.5 -> 101.5 LimeGreen opacity 1 Dash width 1",
        }, M1(Bullish).DrawObjects.Values.Select(d => d.ToString()));
    }

    [Fact]
    public void AReloadStartsTheZonesAndTheirIdsOver()
    {
        SyvaTro s = new SyvaTro();
        s.SetState(State.SetDefaults);
        Load(s, BarsPeriodType.Minute, 1, With(Bullish, Flat(102.5, 103.5, 104.5)));
        Load(s, BarsPeriodType.Minute, 1, Mirror(Bullish));
        Assert.Equal(new[] { Zone + "_DN", Zone + "_MID", Zone + "_RECT", Zone + "_TXT", Zone + "_UP" }, s.DrawObjects.Keys);
        Assert.Equal(99.5, s.DrawObjects[Zone + "_UP"].StartY);
    }

    [Fact]
    public void ABearishFvgMirrorsTheBullishOne()
    {
        SyvaTro s = M1(Mirror(Bullish), x => x.ExigirMesmaDirecao = true);
        Assert.Equal("Rectangle SyvaTro_S1_1_RECT 2026-01-05 09:31 -> 2026-01-05 09:36 99.5 -> 98.5 Transparent opacity 1 fill Red 12%", s.DrawObjects[Zone + "_RECT"].ToString());
        Assert.Equal("Text SyvaTro_S1_1_TXT 2026-01-05 09:36 -> 2026-01-05 09:36 99.75 -> 99.75 Red opacity 1 \"FVG M1\" size 12 Right", s.DrawObjects[Zone + "_TXT"].ToString());
    }

    [Fact]
    public void GapsBelowTheMinimumSizeOrAgainstTheDirectionAreDropped()
    {
        // The gap is 1.0, four ticks of 0.25.
        Assert.NotEmpty(M1(Bullish, x => x.MinimoTicks = 4).DrawObjects);
        Assert.Empty(M1(Bullish, x => x.MinimoTicks = 5).DrawObjects);
        Assert.NotEmpty(M1(Bullish, x => x.ExigirMesmaDirecao = true).DrawObjects);
        double[][] downMiddle = With(Bullish);
        downMiddle[3] = B(101.75, 101.75, 100.25, 101.5);
        Assert.NotEmpty(M1(downMiddle).DrawObjects);
        Assert.Empty(M1(downMiddle, x => x.ExigirMesmaDirecao = true).DrawObjects);
        Assert.Empty(M1(Mirror(downMiddle), x => x.ExigirMesmaDirecao = true).DrawObjects);
    }

    [Fact]
    public void AFiveMinuteGapIsFoldedFromChartBarsAndFinishedOneBarLate()
    {
        // 09:31 to 09:45 at 100, 09:46 to 09:50 at 102: the buckets 09:35 and 09:45 leave a gap, known
        // only when the bar of 09:51 starts the next bucket. The bar of 09:50 still closes 09:45.
        double[][] bars = Flat(Enumerable.Repeat(100.0, 15).Concat(Enumerable.Repeat(102.0, 6)).ToArray());
        Action<SyvaTro> onlyFive = x => { x.AtivarTimeframe1 = false; x.AtivarTimeframe3 = false; x.AtivarTimeframe4 = false; x.EstenderInicioCandles = 0; };
        Assert.Empty(M1(bars.Take(20).ToArray(), onlyFive).DrawObjects);
        SyvaTro s = M1(bars, onlyFive);
        Assert.Equal("Rectangle SyvaTro_S2_1_RECT 2026-01-05 09:35 -> 2026-01-05 09:51 101.75 -> 100.25 Transparent opacity 1 fill LimeGreen 12%", s.DrawObjects["SyvaTro_S2_1_RECT"].ToString());
        Assert.Equal(new[] { "FVG M5" }, Texts(s));
        // Two candles of five minutes back from the bucket.
        Assert.Equal(T(9, 31), M1(bars, x => { onlyFive(x); x.EstenderInicioCandles = 2; }).DrawObjects["SyvaTro_S2_1_RECT"].StartTime);
    }

    [Fact]
    public void OnlyTimeframesTheChartCanFoldAreFollowed()
    {
        // Prices rise 2 every 15 minutes, so every timeframe up to 15 minutes sees gaps.
        double[][] stairs = Flat(Enumerable.Range(0, 16).Select(i => 100.0 + 2 * (i / 5)).ToArray());
        Action<SyvaTro> slots = x => { x.Timeframe2Minutos = 5; x.Timeframe3Minutos = 15; x.Timeframe4Minutos = 1; };
        // 5 is no multiple of 3 and 1 is below it; the others go on.
        Assert.Equal(new[] { "FVG M15", "FVG M3" }, Texts(Chart(BarsPeriodType.Minute, 3, stairs, slots)));
        Assert.Equal(new[] { "FVG T500" }, Texts(Chart(BarsPeriodType.Tick, 500, stairs, slots)));
        // A day is below a 2-day chart.
        Assert.Equal(new[] { "FVG D2" }, Texts(Chart(BarsPeriodType.Day, 2, stairs, x => x.Timeframe2Minutos = 1440)));
    }

    [Fact]
    public void TimeframesAreLabelledInMinutesHoursOrDays()
    {
        // 30-minute bars over four days, 2 higher each day, so a new day leaves a gap on every timeframe.
        double[][] days = Flat(Enumerable.Range(0, 192).Select(i => 100.0 + 2 * ((570 + 30 * (i + 1) - 1) / 1440)).ToArray());
        SyvaTro s = Chart(BarsPeriodType.Minute, 30, days, x => { x.Timeframe2Minutos = 90; x.Timeframe3Minutos = 120; x.Timeframe4Minutos = 1440; });
        Assert.Equal(new[] { "FVG D1", "FVG H2", "FVG M30", "FVG M90" }, Texts(s));
    }

    [Fact]
    public void AMitigatedZoneIsRemovedOrStopsGrowing()
    {
        double[][] touch = With(Bullish, B(102, 102, 100.5, 101), Flat(101.5)[0]);
        Assert.Empty(M1(touch).DrawObjects);
        SyvaTro kept = M1(touch, x => x.NaoPlotarMitigados = false);
        Assert.Equal(T(9, 36), kept.DrawObjects[Zone + "_RECT"].EndTime);
        Assert.Equal(new[] { "FVG M1" }, Texts(kept));
    }

    [Fact]
    public void MitigationLevelAndInversionEdge()
    {
        string[] kept = { "FVG M1" };
        foreach (Func<double[][], double[][]> side in BothSides)
        {
            // At 50% the level is 101.0.
            Assert.Equal(kept, Texts(M1(side(With(Bullish, B(102, 102, 101.25, 101.5))), x => x.PercentualMitigacao = 50)));
            Assert.Empty(M1(side(With(Bullish, B(102, 102, 101, 101.5))), x => x.PercentualMitigacao = 50).DrawObjects);
            // By close only, a wick to the level is not enough.
            Assert.Equal(kept, Texts(M1(side(With(Bullish, B(102, 102, 100.5, 100.75))), x => x.MitigacaoSomenteFechamento = true)));
            Assert.Empty(M1(side(With(Bullish, B(102, 102, 100.5, 100.5))), x => x.MitigacaoSomenteFechamento = true).DrawObjects);
            // A wick past the edge mitigates when inversion needs a close, and inverts when it does
            // not; a wick on the edge only mitigates.
            Assert.Empty(M1(side(With(Bullish, B(102, 102, 100.25, 100.75)))).DrawObjects);
            Assert.Equal(new[] { "iFVG M1" }, Texts(M1(side(With(Bullish, B(102, 102, 100.25, 100.75))), x => x.ExigirFechamentoParaInversao = false)));
            Assert.Empty(M1(side(With(Bullish, B(102, 102, 100.5, 100.75))), x => x.ExigirFechamentoParaInversao = false).DrawObjects);
        }
    }

    [Fact]
    public void AZoneClosedPastItsFarEdgeTurnsIntoAnIfvg()
    {
        SyvaTro bearish = M1(With(Bullish, Break));
        Assert.Equal("Rectangle SyvaTro_S1_1_RECT 2026-01-05 09:31 -> 2026-01-05 09:37 101.5 -> 100.5 Transparent opacity 1 fill OrangeRed 18%", bearish.DrawObjects[Zone + "_RECT"].ToString());
        Assert.Equal(("iFVG M1", "OrangeRed"), (bearish.DrawObjects[Zone + "_TXT"].Text, bearish.DrawObjects[Zone + "_UP"].Brush.Name));
        SyvaTro bullish = M1(Mirror(With(Bullish, Break)));
        Assert.Equal(("iFVG M1", "DodgerBlue", 18), (bullish.DrawObjects[Zone + "_TXT"].Text, bullish.DrawObjects[Zone + "_RECT"].AreaBrush.Name, bullish.DrawObjects[Zone + "_RECT"].AreaOpacity));
    }

    [Fact]
    public void AnIfvgIsRetestedAndEndedByACloseBeyondItsOtherEdge()
    {
        // The drop also leaves a bearish gap above the retest, zone 2.
        Action<SyvaTro> hide = x => x.OcultarIFVGDepoisPrimeiroReteste = true;
        foreach (Func<double[][], double[][]> side in BothSides)
        {
            Assert.Equal("iFVG M1", M1(side(With(Bullish, Break, Retest))).DrawObjects[Zone + "_TXT"].Text);
            Assert.DoesNotContain(Zone + "_RECT", M1(side(With(Bullish, Break, Retest, Above))).DrawObjects.Keys);
            Assert.Contains(Zone + "_RECT", M1(side(With(Bullish, Break)), hide).DrawObjects.Keys);
            Assert.DoesNotContain(Zone + "_RECT", M1(side(With(Bullish, Break, Retest)), hide).DrawObjects.Keys);
        }
    }

    [Fact]
    public void AFoldedIfvgEndsOnlyWhenItsBarIsFinished()
    {
        // A five-minute gap from 100.25 to 101.75 at 09:51, broken by a wick at 09:52, then closes above
        // it while the bucket 09:50 is still being built.
        double[][] bars = With(Flat(Enumerable.Repeat(100.0, 15).Concat(Enumerable.Repeat(102.0, 5)).ToArray()), B(102, 102.25, 101.75, 101.5));
        bars = With(bars, Flat(99, 102, 102, 102));
        Action<SyvaTro> settings = x => { x.AtivarTimeframe1 = false; x.AtivarTimeframe3 = false; x.AtivarTimeframe4 = false; x.ExigirFechamentoParaInversao = false; };
        foreach (Func<double[][], double[][]> side in BothSides)
        {
            Assert.Equal(new[] { "iFVG M5" }, Texts(M1(side(bars), settings)));
            Assert.Empty(M1(side(With(bars, Flat(102))), settings).DrawObjects);
            // A bar that stays past the zone after the wick is no retest, though the bucket began on its other side.
            Assert.Equal(new[] { "iFVG M5" }, Texts(M1(side(With(bars.Take(22).ToArray(), Flat(99))), x => { settings(x); x.OcultarIFVGDepoisPrimeiroReteste = true; })));
        }
    }

    [Fact]
    public void AZoneExpiresAfterItsCandles()
    {
        Assert.NotEmpty(M1(Bullish, x => x.ExpirarAposCandles = 2).DrawObjects);
        Assert.Empty(M1(With(Bullish, Flat(102.5)), x => x.ExpirarAposCandles = 2).DrawObjects);
    }

    [Fact]
    public void PastTheCapTheOldestZonesAreDropped()
    {
        // Three zones, the last two above the first.
        SyvaTro s = M1(With(Bullish, Flat(102.5, 103.5, 104.5)), x => x.MaximoZonas = 2);
        Assert.Equal(new[] { "SyvaTro_S1_2", "SyvaTro_S1_3" }, s.DrawObjects.Keys.Select(k => k.Substring(0, 12)).Distinct());
    }

    [Fact]
    public void EachKindCanBeHidden()
    {
        Assert.Empty(M1(Bullish, x => x.MostrarFVGAlta = false).DrawObjects);
        Assert.Empty(M1(Mirror(Bullish), x => x.MostrarFVGBaixa = false).DrawObjects);
        Assert.Empty(M1(With(Bullish, Break), x => x.MostrarIFVGBaixa = false).DrawObjects);
        Assert.Empty(M1(Mirror(With(Bullish, Break)), x => x.MostrarIFVGAlta = false).DrawObjects);
        // A bullish gap not made is never inverted.
        Assert.Empty(M1(With(Bullish, Break), x => x.MostrarFVGAlta = false).DrawObjects);
    }

    [Fact]
    public void MidlineTextAndStartFollowTheirSettings()
    {
        Assert.Equal(new[] { Zone + "_DN", Zone + "_RECT", Zone + "_UP" }, M1(Bullish, x => { x.MostrarLinhaMedia = false; x.MostrarTexto = false; }).DrawObjects.Keys);
        SyvaTro s = M1(Bullish, x => { x.CorLinhaMedia = Brushes.DodgerBlue; x.EspessuraLinhaMedia = 3; x.PosicaoTexto = TextAlignment.Left; x.DeslocamentoTextoTicks = 2; x.TamanhoTexto = 20; x.EstenderInicioCandles = 0; x.CorFVGAlta = Brushes.Gold; });
        Assert.Equal("Line SyvaTro_S1_1_MID 2026-01-05 09:33 -> 2026-01-05 09:36 101 -> 101 DodgerBlue opacity 1 DashDot width 3", s.DrawObjects[Zone + "_MID"].ToString());
        Assert.Equal("Text SyvaTro_S1_1_TXT 2026-01-05 09:33 -> 2026-01-05 09:33 102 -> 102 Gold opacity 1 \"FVG M1\" size 20 Left", s.DrawObjects[Zone + "_TXT"].ToString());
        Assert.Equal("Gold", s.DrawObjects[Zone + "_RECT"].AreaBrush.Name);
        // Centered halfway between the start, five bars back, and the current bar.
        Assert.Equal(T(9, 34), M1(Bullish, x => x.PosicaoTexto = TextAlignment.Center).DrawObjects[Zone + "_TXT"].StartTime);
    }

    [Fact]
    public void EachKindHasItsOwnFillOpacityAndOutline()
    {
        Action<SyvaTro> kinds = x =>
        {
            x.OpacidadeFVGAlta = 11; x.CorContornoFVGAlta = Brushes.Red; x.EspessuraContornoFVGAlta = 2; x.OpacidadeContornoFVGAlta = 10;
            x.OpacidadeFVGBaixa = 21; x.CorContornoFVGBaixa = Brushes.DodgerBlue; x.EspessuraContornoFVGBaixa = 3; x.OpacidadeContornoFVGBaixa = 20;
            x.OpacidadeIFVGAlta = 31; x.CorContornoIFVGAlta = Brushes.OrangeRed; x.EspessuraContornoIFVGAlta = 4; x.OpacidadeContornoIFVGAlta = 30;
            x.OpacidadeIFVGBaixa = 41; x.CorContornoIFVGBaixa = Brushes.LimeGreen; x.EspessuraContornoIFVGBaixa = 5; x.OpacidadeContornoIFVGBaixa = 40;
        };
        double[][][] charts = { Bullish, Mirror(Bullish), Mirror(With(Bullish, Break)), With(Bullish, Break) };
        Assert.Equal(new[] { "11 Red 0.1 2", "21 DodgerBlue 0.2 3", "31 OrangeRed 0.3 4", "41 LimeGreen 0.4 5" }, charts.Select(bars => M1(bars, kinds).DrawObjects).Select(d =>
            FormattableString.Invariant($"{d[Zone + "_RECT"].AreaOpacity} {d[Zone + "_DN"].Brush.Name} {d[Zone + "_DN"].Brush.Opacity} {d[Zone + "_DN"].Width}")));
        // The shared brush keeps its own opacity.
        Assert.Equal(1, Brushes.Red.Opacity);
    }

    [Fact]
    public void TheDialogRefusesAValueOutsideItsRange()
    {
        SyvaTro s = new SyvaTro();
        s.SetState(State.SetDefaults);
        Assert.StartsWith("PercentualMitigacao:", Assert.Throws<ArgumentException>(() => s.SetProperty("PercentualMitigacao", "0")).Message);
        Assert.Equal(100, s.PercentualMitigacao);
    }
}
