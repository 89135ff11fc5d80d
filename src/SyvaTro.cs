/*
 * Finds three-bar price gaps on up to four timeframes, all built from the chart's own bars, and
 * keeps each gap as a zone drawn on the price panel. Each closed primary bar goes to every
 * enabled, valid engine. A primary engine closes the bar at once. An aggregated engine folds the
 * bar into a time bucket and closes that bucket only when a bar from the next bucket arrives. A
 * closed bar first updates that engine's zones, then joins a three-bar window scanned for a new
 * gap. Zones move from FVG to IFVG or to a terminal state, and only FVG and IFVG zones are
 * processed and redrawn.
 */
#region Using declarations
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;
using NinjaTrader.Cbi;
using NinjaTrader.Core.FloatingPoint;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.Gui.Chart;
using NinjaTrader.NinjaScript;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.Custom;
using SharpDX;
using SharpDX.Direct2D1;
using Brush = System.Windows.Media.Brush;
#endregion

namespace NinjaTrader.NinjaScript.Indicators
{
    /// <summary>
    /// Holds one zone list shared by all engines; each zone is tied to its engine by Slot, and each
    /// engine's rules only touch zones with its own slot.
    /// </summary>
    public class SyvaTro : Indicator
    {
        #region Variables

        /// <summary>
        /// One engine per timeframe slot, added in slot order 1 to 4 in DataLoaded; OnBarUpdate
        /// walks them in that order.
        /// </summary>
        private readonly List<TfEngine> engines = new List<TfEngine>();
        /// <summary>
        /// Every zone created, in creation order, including mitigated, invalidated and expired
        /// ones, which stay here until LimitarQuantidade drops the oldest entries; Remover only
        /// deletes drawings.
        /// </summary>
        private readonly List<GapZone> gaps = new List<GapZone>();
        /// <summary>
        /// Source of zone Ids, reset to 1 in DataLoaded and shared by all slots, so each tag built
        /// from slot and Id is distinct within a run.
        /// </summary>
        private int nextId;
        /// <summary>
        /// Primary bar length in minutes: the minute value on minute charts, 1440 per day on day
        /// charts, and 0 for any other bar type.
        /// </summary>
        private int primaryMinutes;
        /// <summary>
        /// True only for minute and day charts; an aggregated timeframe can run only then.
        /// </summary>
        private bool primarySupported;

        #endregion

        /// <summary>
        /// Sets defaults, rebuilds the run state once the chart's bar type is known, and drops that
        /// state when the indicator is torn down.
        /// </summary>
        protected override void OnStateChange()
        {
            if (State == State.SetDefaults)
            {
                Name = "SyvaTro";
                Description = "FVG e iFVG multi-timeframe com linha média CE 50%.";
                // With OnBarClose each primary bar reaches OnBarUpdate once, after it closes, so a
                // bar being aggregated grows one primary bar at a time.
                Calculate = Calculate.OnBarClose;
                IsOverlay = true;
                DrawOnPricePanel = true;
                DisplayInDataBox = false;
                PaintPriceMarkers = false;
                IsSuspendedWhileInactive = false;

                MostrarFVGAlta = true;
                MostrarFVGBaixa = true;
                MostrarIFVGAlta = true;
                MostrarIFVGBaixa = true;
                MostrarLinhaMedia = true;
                PercentualMitigacao = 100;
                MitigacaoSomenteFechamento = false;
                MinimoTicks = 1;
                ExigirMesmaDirecao = false;
                ExigirFechamentoParaInversao = true;
                OcultarIFVGDepoisPrimeiroReteste = false;

                AtivarTimeframe1 = true;
                Timeframe1Minutos = 0;
                AtivarTimeframe2 = true;
                Timeframe2Minutos = 5;
                AtivarTimeframe3 = true;
                Timeframe3Minutos = 15;
                AtivarTimeframe4 = true;
                Timeframe4Minutos = 60;

                MostrarTexto = true;
                PosicaoTexto = TextAlignment.Right;
                DeslocamentoTextoTicks = 1;
                TamanhoTexto = 12;
                ExpirarAposCandles = 0;
                MaximoZonas = 100;
                EstenderInicioCandles = 2;
                NaoPlotarMitigados = true;
                EspessuraLinhaMedia = 1;

                OpacidadeFVGAlta = 12;
                OpacidadeFVGBaixa = 12;
                OpacidadeIFVGAlta = 18;
                OpacidadeIFVGBaixa = 18;

                CorFVGAlta = Brushes.LimeGreen;
                CorFVGBaixa = Brushes.Red;
                CorIFVGAlta = Brushes.DodgerBlue;
                CorIFVGBaixa = Brushes.OrangeRed;
                CorContornoFVGAlta = Brushes.LimeGreen;
                CorContornoFVGBaixa = Brushes.Red;
                CorContornoIFVGAlta = Brushes.DodgerBlue;
                CorContornoIFVGBaixa = Brushes.OrangeRed;
                EspessuraContornoFVGAlta = 1;
                EspessuraContornoFVGBaixa = 1;
                EspessuraContornoIFVGAlta = 1;
                EspessuraContornoIFVGBaixa = 1;
                OpacidadeContornoFVGAlta = 100;
                OpacidadeContornoFVGBaixa = 100;
                OpacidadeContornoIFVGAlta = 100;
                OpacidadeContornoIFVGBaixa = 100;
                CorLinhaMedia = Brushes.Gold;
            }
            else if (State == State.DataLoaded)
            {
                // Clearing here means a reload starts from scratch: no zone, engine or Id carries
                // over from an earlier load.
                nextId = 1;
                gaps.Clear();
                engines.Clear();
                primarySupported = BarsPeriod.BarsPeriodType == BarsPeriodType.Minute || BarsPeriod.BarsPeriodType == BarsPeriodType.Day;
                // Example: a 2-day chart gives 2 × 1440 = 2880 minutes, and a tick chart gives 0.
                if (BarsPeriod.BarsPeriodType == BarsPeriodType.Minute) primaryMinutes = BarsPeriod.Value;
                else if (BarsPeriod.BarsPeriodType == BarsPeriodType.Day) primaryMinutes = 1440 * BarsPeriod.Value;
                else primaryMinutes = 0;
                // Must come after primaryMinutes is set, since CriarEngine compares each requested
                // timeframe with it.
                CriarEngines();
            }
            else if (State == State.Terminated)
            {
                gaps.Clear();
                engines.Clear();
            }
        }

        /// <summary>
        /// Feeds all engines from the primary series, then redraws the active zones and applies the
        /// zone cap. The cap runs last so it also sees the zones made on this bar.
        /// </summary>
        protected override void OnBarUpdate()
        {
            // Only the primary series is used, and the first two primary bars are not passed to
            // any engine.
            if (BarsInProgress != 0 || CurrentBar < 2) return;
            foreach (TfEngine e in engines)
            {
                // Disabled slots and slots rejected by CriarEngine are skipped on every bar, so
                // they never create zones.
                if (!e.Enabled || !e.Valid) continue;
                if (e.IsPrimary) ProcessarPrimary(e);
                else ProcessarAgregado(e);
            }
            // Redrawing every active zone on each bar moves the right edge of its rectangle, lines
            // and text to the current bar.
            RedesenharAtivos();
            LimitarQuantidade();
        }

        #region Multi-timeframe

        /// <summary>
        /// Builds the four engines from the slot settings; a disabled slot still gets an engine,
        /// which OnBarUpdate skips.
        /// </summary>
        private void CriarEngines()
        {
            engines.Add(CriarEngine(1, AtivarTimeframe1, Timeframe1Minutos));
            engines.Add(CriarEngine(2, AtivarTimeframe2, Timeframe2Minutos));
            engines.Add(CriarEngine(3, AtivarTimeframe3, Timeframe3Minutos));
            engines.Add(CriarEngine(4, AtivarTimeframe4, Timeframe4Minutos));
        }

        /// <summary>
        /// Decides whether a slot runs on the chart bars directly, runs on aggregated buckets, or
        /// is rejected. The checks run in order. A request of 0 means the chart timeframe. A
        /// non-zero request needs a minute or day chart. A request equal to the chart length runs
        /// as primary, and a shorter one is rejected. Under a day, the request must be a whole
        /// multiple of the chart length. Example with a 5-minute chart: 15 aggregates, 5 runs as
        /// primary, 3 and 7 are rejected, and 1440 aggregates because the multiple check stops
        /// below a day.
        /// </summary>
        private TfEngine CriarEngine(int slot, bool enabled, int requested)
        {
            // A request of 0 copies the chart's minutes into EffectiveMinutes, which is 0 on tick
            // or other non-time charts; the label then comes from the chart's bar period.
            TfEngine e = new TfEngine { Slot = slot, Enabled = enabled, RequestedMinutes = requested, EffectiveMinutes = requested == 0 ? primaryMinutes : requested, Label = requested == 0 ? LabelBarsPeriod(BarsPeriod) : LabelMinutos(requested), Valid = true, ClosedCount = 0 };
            // Disabled engines return before any checks, with IsPrimary false and Valid true, so
            // only the Enabled flag keeps them out.
            if (!enabled) return e;
            // A request of 0 is accepted even on charts that primarySupported rejects, because the
            // primary path needs no time buckets.
            if (requested == 0) { e.IsPrimary = true; return e; }
            if (!primarySupported || primaryMinutes <= 0) { e.Valid = false; return e; }
            if (requested == primaryMinutes) { e.IsPrimary = true; return e; }
            if (requested < primaryMinutes) { e.Valid = false; return e; }
            if (requested < 1440 && requested % primaryMinutes != 0) { e.Valid = false; return e; }
            e.IsPrimary = false;
            return e;
        }

        /// <summary>
        /// Treats the current chart bar as one closed timeframe bar whose start and end are both
        /// its own timestamp.
        /// </summary>
        private void ProcessarPrimary(TfEngine e)
        {
            TfBar b = new TfBar { Start = Time[0], End = Time[0], Open = Open[0], High = High[0], Low = Low[0], Close = Close[0] };
            FinalizarBarra(e, b);
        }

        /// <summary>
        /// Builds aggregated bars from primary bars. The first bar opens a bucket. Bars with the
        /// same bucket start extend it. A bar from any other bucket closes the one being built and
        /// opens a new one. Zones see the bar being built on every call, with tfClosed false, so
        /// intrabar rules act before the bucket closes. The newest bucket stays open until a later
        /// bar arrives, so its closing rules wait for that bar.
        /// </summary>
        private void ProcessarAgregado(TfEngine e)
        {
            DateTime bucket = BucketStartForBar(Time[0], e.EffectiveMinutes);
            if (e.Building == null)
            {
                e.BucketStart = bucket;
                e.Building = NovaBarra(bucket);
                // Opening the first bucket closes nothing, yet the new bar is still run through
                // the zone rules.
                ProcessarZonas(e, false, e.Building);
                return;
            }

            if (bucket == e.BucketStart)
            {
                // Open stays from the first primary bar of the bucket; only high, low, close and
                // end time change.
                e.Building.High = Math.Max(e.Building.High, High[0]);
                e.Building.Low = Math.Min(e.Building.Low, Low[0]);
                e.Building.Close = Close[0];
                e.Building.End = Time[0];
                ProcessarZonas(e, false, e.Building);
                return;
            }

            // The finished bar is closed before the new bucket starts, so its zone rules and gap
            // check run first; the new bar is then checked as an open bar in the same call.
            TfBar closed = e.Building;
            FinalizarBarra(e, closed);
            e.BucketStart = bucket;
            e.Building = NovaBarra(bucket);
            ProcessarZonas(e, false, e.Building);
        }

        /// <summary>
        /// A new open bar takes the bucket time as its start but all prices from the current
        /// primary bar.
        /// </summary>
        private TfBar NovaBarra(DateTime bucket)
        {
            return new TfBar { Start = bucket, End = Time[0], Open = Open[0], High = High[0], Low = Low[0], Close = Close[0] };
        }

        /// <summary>
        /// Maps a primary bar time to the start of its bucket. One tick is removed first, so a bar
        /// stamped exactly on a boundary falls in the bucket that ends there. Example with 15
        /// minutes: 10:15 becomes 10:14:59.9999999, which is minute 614 of the day; 614 / 15 = 40
        /// and 40 × 15 = 600, so the bucket is 10:00. A bar stamped 10:16 gives bucket 10:15.
        /// Lengths of a day or more return the date of the shifted time, so a bar stamped at
        /// midnight counts toward the previous day.
        /// </summary>
        private DateTime BucketStartForBar(DateTime barTime, int tfMinutes)
        {
            DateTime t = barTime.AddTicks(-1);
            if (tfMinutes >= 1440) return t.Date;
            int totalMinutes = t.Hour * 60 + t.Minute;
            // Integer division floors within the day, and buckets restart at midnight, so a length
            // that does not divide 1440 leaves a shorter last bucket.
            int bucketMinutes = (totalMinutes / tfMinutes) * tfMinutes;
            return t.Date.AddMinutes(bucketMinutes);
        }

        /// <summary>
        /// Closes one timeframe bar: counts it, applies the closing rules to existing zones, then
        /// pushes it into the three-bar window and looks for a gap. Updating zones before detection
        /// keeps a new zone from being tested against the bar that formed it.
        /// </summary>
        private void FinalizarBarra(TfEngine e, TfBar bar)
        {
            // Counting first makes ClosedCount the number of this bar, which CriarGap stores and
            // the expiry check compares against.
            e.ClosedCount++;
            ProcessarZonas(e, true, bar);
            e.Closed.Add(bar);
            while (e.Closed.Count > 3) e.Closed.RemoveAt(0);
            // Detection runs on each close from the third closed bar on, so consecutive windows
            // overlap by two bars.
            if (e.Closed.Count == 3) DetectarFVG(e);
        }

        /// <summary>
        /// Reads the window as a, b and c, oldest first. A bullish gap spans a's high to c's low
        /// when c's low is above a's high. A bearish gap spans c's high to a's low when c's high is
        /// below a's low. Example: a high of 100 and a c low of 102 give a bullish zone from 100 to
        /// 102. The middle bar matters only for the direction filter.
        /// </summary>
        private void DetectarFVG(TfEngine e)
        {
            TfBar a = e.Closed[0];
            TfBar b = e.Closed[1];
            TfBar c = e.Closed[2];

            // Turning MostrarFVGAlta off stops bullish zones from being created at all, so none
            // can later become an IFVG.
            if (MostrarFVGAlta && c.Low > a.High)
            {
                double upper = c.Low;
                double lower = a.High;
                if (GapValido(a, b, c, upper, lower, GapDirection.Bullish))
                    CriarGap(e, a, upper, lower, GapDirection.Bullish);
            }

            if (MostrarFVGBaixa && c.High < a.Low)
            {
                double upper = a.Low;
                double lower = c.High;
                if (GapValido(a, b, c, upper, lower, GapDirection.Bearish))
                    CriarGap(e, a, upper, lower, GapDirection.Bearish);
            }
        }

        /// <summary>
        /// Filters a candidate gap by its size in ticks and, when ExigirMesmaDirecao is set, by all
        /// three bars closing in the gap's direction.
        /// </summary>
        private bool GapValido(TfBar a, TfBar b, TfBar c, double upper, double lower, GapDirection direction)
        {
            if (upper <= lower) return false;
            // Example: with TickSize 0.25, a 0.5 gap is 2 ticks and is kept when MinimoTicks is 1
            // or 2. The count is rounded, so that with TickSize 0.1 a 0.2 gap still counts 2 ticks.
            if (Math.Round((upper - lower) / TickSize, 6) < MinimoTicks) return false;
            if (!ExigirMesmaDirecao) return true;
            // For a bullish gap every bar must close above its open; a bar with close equal to
            // open rejects the gap, and the same holds in the bearish case.
            if (direction == GapDirection.Bullish)
                return a.Close > a.Open && b.Close > b.Open && c.Close > c.Open;
            return a.Close < a.Open && b.Close < b.Open && c.Close < c.Open;
        }

        /// <summary>
        /// Creates a zone from the first bar of the window and moves its left edge back by
        /// EstenderInicioCandles timeframe bars. Example: a 15-minute engine with a value of 2 and
        /// a first bar starting at 10:00 starts the zone at 09:30. Engines with EffectiveMinutes 0
        /// keep the unmoved start.
        /// </summary>
        private void CriarGap(TfEngine e, TfBar first, double upper, double lower, GapDirection direction)
        {
            DateTime start = first.Start;
            if (e.EffectiveMinutes > 0 && EstenderInicioCandles > 0)
                start = start.AddMinutes(-(e.EffectiveMinutes * EstenderInicioCandles));

            // Mid is the midpoint drawn as the center line, CreatedTfBar stores the engine's
            // ClosedCount for the expiry check, and the Id taken from nextId makes the drawing
            // tags unique.
            GapZone g = new GapZone
            {
                Id = nextId++,
                Slot = e.Slot,
                CreatedTfBar = e.ClosedCount,
                StartTime = start,
                Upper = upper,
                Lower = lower,
                Mid = (upper + lower) / 2.0,
                Label = e.Label,
                OriginalDirection = direction,
                CurrentDirection = direction,
                State = GapState.FVG,
                Retested = false
            };
            gaps.Add(g);
            // Drawn at once so the zone shows on the bar that formed it; RedesenharAtivos draws it
            // again on the same bar under the same tags.
            Desenhar(g);
        }

        /// <summary>
        /// Applies the state rules to every active zone of this engine's slot against one bar,
        /// which is either closed (tfClosed true) or still being built.
        /// </summary>
        private void ProcessarZonas(TfEngine e, bool tfClosed, TfBar bar)
        {
            // Only FVG and IFVG zones of this slot are taken, so terminal zones are never
            // processed again.
            foreach (GapZone g in gaps.Where(x => x.Slot == e.Slot && (x.State == GapState.FVG || x.State == GapState.IFVG)).ToList())
            {
                // Expiry counts closed timeframe bars since creation. Example: with
                // ExpirarAposCandles 3, a zone made at ClosedCount 10 expires on the close that
                // brings ClosedCount to 13; a value of 0 turns expiry off.
                if (ExpirarAposCandles > 0 && e.ClosedCount - g.CreatedTfBar >= ExpirarAposCandles)
                {
                    g.State = GapState.Expired;
                    Remover(g);
                    continue;
                }

                if (g.State == GapState.FVG) ProcessarFVG(g, tfClosed, bar);
                else ProcessarIFVG(g, tfClosed, bar);
            }
        }

        /// <summary>
        /// Moves an FVG zone to IFVG when price breaks through its far side, or to Mitigated when
        /// price reaches the mitigation level. The break is tested first, so a bar that does both
        /// yields an IFVG.
        /// </summary>
        private void ProcessarFVG(GapZone g, bool tfClosed, TfBar bar)
        {
            if (g.OriginalDirection == GapDirection.Bullish)
            {
                // In closing mode the zone waits for a closed bar whose close is below the lower
                // edge. Otherwise any bar whose low goes below that edge inverts the zone,
                // including an aggregated bar still being built.
                bool inverted = ExigirFechamentoParaInversao ? (tfClosed && bar.Close < g.Lower) : (bar.Low < g.Lower);
                if (inverted)
                {
                    g.State = GapState.IFVG;
                    g.CurrentDirection = GapDirection.Bearish;
                    g.Retested = false;
                    // The bar object is kept so ProcessarIFVG can recognise later updates of the
                    // same aggregated bar.
                    g.InvertedOn = bar;
                    return;
                }

                // The mitigation level is measured down from the top edge. Example: Upper 100,
                // Lower 98 and 50% give 99. At 100% the level is the lower edge, so with both
                // intrabar modes a low of exactly 98 mitigates, while a low below 98 inverts
                // instead.
                double mit = g.Upper - ((g.Upper - g.Lower) * (PercentualMitigacao / 100.0));
                bool mitigated = MitigacaoSomenteFechamento ? (tfClosed && bar.Close <= mit) : (bar.Low <= mit);
                if (mitigated)
                {
                    g.State = GapState.Mitigated;
                    // With NaoPlotarMitigados off, the drawings stay as last drawn but stop
                    // extending, since only active zones are redrawn.
                    if (NaoPlotarMitigados) Remover(g);
                }
            }
            else
            {
                // Mirror of the bullish case: a break above the upper edge turns the bearish zone
                // into a bullish IFVG.
                bool inverted = ExigirFechamentoParaInversao ? (tfClosed && bar.Close > g.Upper) : (bar.High > g.Upper);
                if (inverted)
                {
                    g.State = GapState.IFVG;
                    g.CurrentDirection = GapDirection.Bullish;
                    g.Retested = false;
                    g.InvertedOn = bar;
                    return;
                }

                // The mitigation level is measured up from the bottom edge. Example: Lower 98,
                // Upper 100 and 25% give 98.5.
                double mit = g.Lower + ((g.Upper - g.Lower) * (PercentualMitigacao / 100.0));
                bool mitigated = MitigacaoSomenteFechamento ? (tfClosed && bar.Close >= mit) : (bar.High >= mit);
                if (mitigated)
                {
                    g.State = GapState.Mitigated;
                    if (NaoPlotarMitigados) Remover(g);
                }
            }
        }

        /// <summary>
        /// Tracks an IFVG zone's first retest, and its invalidation by a closed bar closing back
        /// through the far side. Retested is used only by the hide option in DeveMostrar.
        /// </summary>
        private void ProcessarIFVG(GapZone g, bool tfClosed, TfBar bar)
        {
            // The aggregated bar that inverted the zone also holds the prices from before the
            // break, so on it only each later primary bar can retest, and its close adds none.
            bool barraDaInversao = bar == g.InvertedOn;
            // On the inversion bar, the current primary bar's own high and low stand in for the
            // aggregated range; when that bar closes, the extreme values make both retest tests
            // fail.
            double high = barraDaInversao ? (tfClosed ? double.MinValue : High[0]) : bar.High;
            double low = barraDaInversao ? (tfClosed ? double.MaxValue : Low[0]) : bar.Low;
            if (g.CurrentDirection == GapDirection.Bearish)
            {
                // A bearish IFVG counts as retested once price rises to its lower edge; the flag
                // is set once and not cleared here.
                if (!g.Retested && high >= g.Lower) g.Retested = true;
                // Invalidation always needs a closed bar, whatever ExigirFechamentoParaInversao
                // says.
                if (tfClosed && bar.Close > g.Upper) { g.State = GapState.Invalidated; Remover(g); }
            }
            else
            {
                // A bullish IFVG counts as retested once price falls to its upper edge.
                if (!g.Retested && low <= g.Upper) g.Retested = true;
                if (tfClosed && bar.Close < g.Lower) { g.State = GapState.Invalidated; Remover(g); }
            }
        }

        /// <summary>
        /// Redraws only FVG and IFVG zones; terminal zones keep whatever drawings were last left on
        /// the chart.
        /// </summary>
        private void RedesenharAtivos()
        {
            foreach (GapZone g in gaps)
                if (g.State == GapState.FVG || g.State == GapState.IFVG)
                    Desenhar(g);
        }

        #endregion

        #region Desenho

        /// <summary>
        /// Converts the zone start time into a barsAgo for the draw calls. The index is clamped to
        /// the loaded bars and the result is at least 1. Example: with CurrentBar 500, an index of
        /// 490 gives 10 and an index raised from below 0 gives 500.
        /// </summary>
        private int StartBarsAgo(GapZone g)
        {
            int index = Bars.GetBar(g.StartTime);
            if (index < 0) index = 0;
            if (index > CurrentBar) index = CurrentBar;
            return Math.Max(1, CurrentBar - index);
        }

        /// <summary>
        /// Draws or updates one zone under fixed tags: a filled rectangle, dashed upper and lower
        /// lines, an optional center line and optional text. A zone that DeveMostrar rejects has
        /// its drawings removed instead, and this repeats on every redraw while the zone stays
        /// hidden.
        /// </summary>
        private void Desenhar(GapZone g)
        {
            if (!DeveMostrar(g)) { Remover(g); return; }

            int startBarsAgo = StartBarsAgo(g);
            // Fill colour and opacity follow the state and the current direction, so an inverted
            // bullish gap uses the bearish iFVG settings.
            Brush cor = g.State == GapState.FVG
                ? (g.CurrentDirection == GapDirection.Bullish ? CorFVGAlta : CorFVGBaixa)
                : (g.CurrentDirection == GapDirection.Bullish ? CorIFVGAlta : CorIFVGBaixa);
            int opacidadePreenchimento = g.State == GapState.FVG
                ? (g.CurrentDirection == GapDirection.Bullish ? OpacidadeFVGAlta : OpacidadeFVGBaixa)
                : (g.CurrentDirection == GapDirection.Bullish ? OpacidadeIFVGAlta : OpacidadeIFVGBaixa);

            Brush corContorno;
            int espessuraContorno;
            int opacidadeContorno;
            if (g.State == GapState.FVG && g.CurrentDirection == GapDirection.Bullish)
            {
                corContorno = CorContornoFVGAlta;
                espessuraContorno = EspessuraContornoFVGAlta;
                opacidadeContorno = OpacidadeContornoFVGAlta;
            }
            else if (g.State == GapState.FVG)
            {
                corContorno = CorContornoFVGBaixa;
                espessuraContorno = EspessuraContornoFVGBaixa;
                opacidadeContorno = OpacidadeContornoFVGBaixa;
            }
            else if (g.CurrentDirection == GapDirection.Bullish)
            {
                corContorno = CorContornoIFVGAlta;
                espessuraContorno = EspessuraContornoIFVGAlta;
                opacidadeContorno = OpacidadeContornoIFVGAlta;
            }
            else
            {
                corContorno = CorContornoIFVGBaixa;
                espessuraContorno = EspessuraContornoIFVGBaixa;
                opacidadeContorno = OpacidadeContornoIFVGBaixa;
            }
            // Only the outline lines get the opacity copy; the rectangle takes its opacity as a
            // draw argument and the center line uses CorLinhaMedia as set.
            Brush corContornoFinal = AplicarOpacidade(corContorno, opacidadeContorno);

            string tag = Tag(g);
            // The rectangle has a transparent outline; the two dashed lines form its top and
            // bottom border.
            Draw.Rectangle(this, tag + "_RECT", false, startBarsAgo, g.Upper, 0, g.Lower, Brushes.Transparent, cor, opacidadePreenchimento);
            Draw.Line(this, tag + "_UP", false, startBarsAgo, g.Upper, 0, g.Upper, corContornoFinal, DashStyleHelper.Dash, espessuraContorno);
            Draw.Line(this, tag + "_DN", false, startBarsAgo, g.Lower, 0, g.Lower, corContornoFinal, DashStyleHelper.Dash, espessuraContorno);

            // Turning an option off removes any object left from earlier bars under that tag.
            if (MostrarLinhaMedia)
                Draw.Line(this, tag + "_MID", false, startBarsAgo, g.Mid, 0, g.Mid, CorLinhaMedia, DashStyleHelper.DashDot, EspessuraLinhaMedia);
            else
                RemoveDrawObject(tag + "_MID");

            if (MostrarTexto)
                DesenharTexto(g, startBarsAgo, cor);
            else
                RemoveDrawObject(tag + "_TXT");
        }

        /// <summary>
        /// Writes the state name and timeframe label above the zone. Left puts the text at the zone
        /// start, Center halfway, and Right at the current bar. The vertical position is Upper plus
        /// DeslocamentoTextoTicks ticks. Example: Upper 4500.25, a tick size of 0.25 and an offset
        /// of 1 place the text at 4500.50.
        /// </summary>
        private void DesenharTexto(GapZone g, int startBarsAgo, Brush cor)
        {
            string prefixo = g.State == GapState.IFVG ? "iFVG" : "FVG";
            string texto = prefixo + " " + g.Label;
            int textBarsAgo;
            if (PosicaoTexto == TextAlignment.Left) textBarsAgo = startBarsAgo;
            else if (PosicaoTexto == TextAlignment.Center) textBarsAgo = startBarsAgo / 2;
            else textBarsAgo = 0;
            SimpleFont fonte = new SimpleFont("Arial", TamanhoTexto);
            Draw.Text(this, Tag(g) + "_TXT", false, texto, textBarsAgo, g.Upper + (DeslocamentoTextoTicks * TickSize), 0, cor, fonte, PosicaoTexto, Brushes.Transparent, Brushes.Transparent, 0);
        }

        /// <summary>
        /// Returns the visibility switch for the zone's state and current direction; every other
        /// state returns false.
        /// </summary>
        private bool DeveMostrar(GapZone g)
        {
            if (g.State == GapState.FVG)
            {
                if (g.CurrentDirection == GapDirection.Bullish) return MostrarFVGAlta;
                return MostrarFVGBaixa;
            }
            if (g.State == GapState.IFVG)
            {
                // Hiding after the first retest removes only the drawing; the zone is still
                // processed and can still be invalidated.
                if (OcultarIFVGDepoisPrimeiroReteste && g.Retested) return false;
                if (g.CurrentDirection == GapDirection.Bullish) return MostrarIFVGAlta;
                return MostrarIFVGBaixa;
            }
            return false;
        }

        /// <summary>
        /// Prefix for the five object tags of a zone; slot and Id together keep zones of different
        /// engines apart.
        /// </summary>
        private string Tag(GapZone g)
        {
            return "SyvaTro_S" + g.Slot + "_" + g.Id;
        }

        /// <summary>
        /// Deletes every chart object of a zone but leaves the zone in the gaps list.
        /// </summary>
        private void Remover(GapZone g)
        {
            string tag = Tag(g);
            RemoveDrawObject(tag + "_RECT");
            RemoveDrawObject(tag + "_UP");
            RemoveDrawObject(tag + "_DN");
            RemoveDrawObject(tag + "_MID");
            RemoveDrawObject(tag + "_TXT");
        }

        /// <summary>
        /// Returns a frozen copy of the brush with the percentage as its opacity, so the brush held
        /// by the property is not changed. Example: 40 gives 0.4, and values outside 0 to 100 are
        /// clamped. A null brush gives transparent, and any failure returns the original brush
        /// unchanged.
        /// </summary>
        private Brush AplicarOpacidade(Brush brush, int percentual)
        {
            if (brush == null) return Brushes.Transparent;
            try
            {
                Brush clone = brush.Clone();
                clone.Opacity = Math.Max(0, Math.Min(100, percentual)) / 100.0;
                clone.Freeze();
                return clone;
            }
            catch { return brush; }
        }

        #endregion

        #region Utilitários

        /// <summary>
        /// Enforces MaximoZonas by dropping the oldest zones in creation order, whatever their
        /// state, so terminal zones also take up places. Example: with 100 allowed and 101 stored,
        /// the first zone loses its drawings and its entry.
        /// </summary>
        private void LimitarQuantidade()
        {
            while (gaps.Count > MaximoZonas)
            {
                GapZone oldest = gaps[0];
                Remover(oldest);
                gaps.RemoveAt(0);
            }
        }

        /// <summary>
        /// Builds a short label from a minute count. Examples: 30 gives M30, 120 gives H2, 2880
        /// gives D2, and 90 gives M90 because it is not a whole hour.
        /// </summary>
        private string LabelMinutos(int mins)
        {
            if (mins < 60) return "M" + mins;
            if (mins == 60) return "H1";
            if (mins == 240) return "H4";
            if (mins == 1440) return "D1";
            if (mins % 1440 == 0) return "D" + (mins / 1440);
            if (mins % 60 == 0) return "H" + (mins / 60);
            return "M" + mins;
        }

        /// <summary>
        /// Builds the label for the chart's own bar period, used when a slot asks for 0; bar types
        /// not listed fall back to the type name followed by the value.
        /// </summary>
        private string LabelBarsPeriod(BarsPeriod p)
        {
            if (p.BarsPeriodType == BarsPeriodType.Minute) return LabelMinutos(p.Value);
            if (p.BarsPeriodType == BarsPeriodType.Day) return "D" + p.Value;
            if (p.BarsPeriodType == BarsPeriodType.Week) return "W" + p.Value;
            if (p.BarsPeriodType == BarsPeriodType.Month) return "MN" + p.Value;
            if (p.BarsPeriodType == BarsPeriodType.Tick) return "T" + p.Value;
            if (p.BarsPeriodType == BarsPeriodType.Second) return "S" + p.Value;
            return p.BarsPeriodType.ToString() + p.Value;
        }

        #endregion

        #region Estruturas internas

        private enum GapDirection { Bullish, Bearish }
        /// <summary>
        /// FVG and IFVG are the active states; Mitigated, Invalidated and Expired are terminal,
        /// since no code moves a zone out of them.
        /// </summary>
        private enum GapState { FVG, IFVG, Mitigated, Invalidated, Expired }

        /// <summary>
        /// One timeframe bar. For aggregated engines, Start is the bucket start and End is the time
        /// of the last primary bar folded in.
        /// </summary>
        private class TfBar
        {
            public DateTime Start;
            public DateTime End;
            public double Open;
            public double High;
            public double Low;
            public double Close;
        }

        private class TfEngine
        {
            public int Slot;
            public bool Enabled;
            public int RequestedMinutes;
            /// <summary>
            /// Minutes used for bucketing and for moving zone starts back; this is 0 only when a
            /// request of 0 meets a non-time chart.
            /// </summary>
            public int EffectiveMinutes;
            public string Label;
            public bool IsPrimary;
            public bool Valid;
            public DateTime BucketStart;
            /// <summary>
            /// Null until the first bar. The same object is kept until the bucket closes, which the
            /// reference check in ProcessarIFVG relies on.
            /// </summary>
            public TfBar Building;
            /// <summary>
            /// Number of bars closed so far, used as the engine's clock for expiry.
            /// </summary>
            public int ClosedCount;
            /// <summary>
            /// The last three closed bars, oldest first.
            /// </summary>
            public readonly List<TfBar> Closed = new List<TfBar>();
        }

        private class GapZone
        {
            public int Id;
            public int Slot;
            /// <summary>
            /// The engine's ClosedCount when the zone was made; expiry compares against it.
            /// </summary>
            public int CreatedTfBar;
            public DateTime StartTime;
            public double Upper;
            public double Lower;
            public double Mid;
            public string Label;
            /// <summary>
            /// OriginalDirection picks the FVG rules, while CurrentDirection flips on inversion and
            /// picks the colours and the IFVG rules.
            /// </summary>
            public GapDirection OriginalDirection;
            public GapDirection CurrentDirection;
            public GapState State;
            public bool Retested;
            /// <summary>
            /// Compared by reference, not by value, to spot later updates of the bar that caused
            /// the inversion.
            /// </summary>
            public TfBar InvertedOn;
        }

        #endregion

        #region Propriedades

        [NinjaScriptProperty]
        [Display(Name = "Mostrar FVG Alta", GroupName = "01. FVG", Order = 1)]
        public bool MostrarFVGAlta { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Mostrar FVG Baixa", GroupName = "01. FVG", Order = 2)]
        public bool MostrarFVGBaixa { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Mostrar iFVG Alta", GroupName = "02. iFVG", Order = 1)]
        public bool MostrarIFVGAlta { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Mostrar iFVG Baixa", GroupName = "02. iFVG", Order = 2)]
        public bool MostrarIFVGBaixa { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Linha média (CE 50%)", GroupName = "03. Linha Média", Order = 1)]
        public bool MostrarLinhaMedia { get; set; }

        /// <summary>
        /// Within the declared 1 to 100 range, the mitigation level lies inside the zone or on its
        /// far edge.
        /// </summary>
        [NinjaScriptProperty]
        [Range(1, 100)]
        [Display(Name = "Mitigação FVG (%)", GroupName = "04. Regras", Order = 1)]
        public int PercentualMitigacao { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Mitigação somente por fechamento", GroupName = "04. Regras", Order = 2)]
        public bool MitigacaoSomenteFechamento { get; set; }

        [NinjaScriptProperty]
        [Range(1, int.MaxValue)]
        [Display(Name = "Tamanho mínimo (ticks)", GroupName = "04. Regras", Order = 3)]
        public int MinimoTicks { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Exigir mesma direção nos 3 candles", GroupName = "04. Regras", Order = 4)]
        public bool ExigirMesmaDirecao { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Exigir fechamento para virar iFVG", GroupName = "04. Regras", Order = 5)]
        public bool ExigirFechamentoParaInversao { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Ocultar iFVG depois do 1º reteste", GroupName = "04. Regras", Order = 6)]
        public bool OcultarIFVGDepoisPrimeiroReteste { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Ativar Timeframe 1", GroupName = "05. Multi-Timeframe", Order = 1)]
        public bool AtivarTimeframe1 { get; set; }

        /// <summary>
        /// A value of 0 picks the chart timeframe; other values are minutes that CriarEngine may
        /// accept or reject.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 1440)]
        [Display(Name = "Timeframe 1", GroupName = "05. Multi-Timeframe", Order = 2)]
        public int Timeframe1Minutos { get; set; }

        /// <summary>
        /// Read-only text shown next to the timeframe settings; it does not affect any calculation.
        /// </summary>
        [Display(Name = "ⓘ Aviso", Description = "0 = utiliza o timeframe atual do gráfico.", GroupName = "05. Multi-Timeframe", Order = 3)]
        [ReadOnly(true)]
        public string AvisoTimeframe1 { get { return "0 = Timeframe atual do gráfico"; } }

        [NinjaScriptProperty]
        [Display(Name = "Ativar Timeframe 2", GroupName = "05. Multi-Timeframe", Order = 4)]
        public bool AtivarTimeframe2 { get; set; }

        [NinjaScriptProperty]
        [Range(0, 1440)]
        [Display(Name = "Timeframe 2", GroupName = "05. Multi-Timeframe", Order = 5)]
        public int Timeframe2Minutos { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Ativar Timeframe 3", GroupName = "05. Multi-Timeframe", Order = 6)]
        public bool AtivarTimeframe3 { get; set; }

        [NinjaScriptProperty]
        [Range(0, 1440)]
        [Display(Name = "Timeframe 3", GroupName = "05. Multi-Timeframe", Order = 7)]
        public int Timeframe3Minutos { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Ativar Timeframe 4", GroupName = "05. Multi-Timeframe", Order = 8)]
        public bool AtivarTimeframe4 { get; set; }

        [NinjaScriptProperty]
        [Range(0, 1440)]
        [Display(Name = "Timeframe 4", GroupName = "05. Multi-Timeframe", Order = 9)]
        public int Timeframe4Minutos { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Mostrar texto FVG/iFVG + timeframe", GroupName = "06. Texto", Order = 1)]
        public bool MostrarTexto { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Posição do texto", GroupName = "06. Texto", Order = 2)]
        public TextAlignment PosicaoTexto { get; set; }

        [NinjaScriptProperty]
        [Range(0, 50)]
        [Display(Name = "Deslocamento vertical do texto (ticks)", GroupName = "06. Texto", Order = 3)]
        public int DeslocamentoTextoTicks { get; set; }

        [NinjaScriptProperty]
        [Range(6, 30)]
        [Display(Name = "Tamanho do texto", GroupName = "06. Texto", Order = 4)]
        public int TamanhoTexto { get; set; }

        /// <summary>
        /// A value of 0 turns expiry off; any other value counts closed bars of the zone's own
        /// timeframe.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, int.MaxValue)]
        [Display(Name = "Expirar após N candles (0 = nunca)", GroupName = "07. Gestão", Order = 1)]
        public int ExpirarAposCandles { get; set; }

        [NinjaScriptProperty]
        [Range(1, 500)]
        [Display(Name = "Máximo de zonas", GroupName = "07. Gestão", Order = 2)]
        public int MaximoZonas { get; set; }

        /// <summary>
        /// Counted in bars of the zone's timeframe and converted to minutes in CriarGap.
        /// </summary>
        [NinjaScriptProperty]
        [Range(0, 20)]
        [Display(Name = "Estender início N candles para trás", GroupName = "07. Gestão", Order = 3)]
        public int EstenderInicioCandles { get; set; }

        [NinjaScriptProperty]
        [Display(Name = "Não plotar FVG mitigado", GroupName = "07. Gestão", Order = 4)]
        public bool NaoPlotarMitigados { get; set; }

        [NinjaScriptProperty]
        [Range(1, 10)]
        [Display(Name = "Espessura linha média", GroupName = "08. Visual", Order = 1)]
        public int EspessuraLinhaMedia { get; set; }

        [NinjaScriptProperty]
        [Range(0, 100)]
        [Display(Name = "Opacidade preenchimento FVG Alta", GroupName = "08. Visual", Order = 2)]
        public int OpacidadeFVGAlta { get; set; }

        [NinjaScriptProperty]
        [Range(0, 100)]
        [Display(Name = "Opacidade preenchimento FVG Baixa", GroupName = "08. Visual", Order = 3)]
        public int OpacidadeFVGBaixa { get; set; }

        [NinjaScriptProperty]
        [Range(0, 100)]
        [Display(Name = "Opacidade preenchimento iFVG Alta", GroupName = "08. Visual", Order = 4)]
        public int OpacidadeIFVGAlta { get; set; }

        [NinjaScriptProperty]
        [Range(0, 100)]
        [Display(Name = "Opacidade preenchimento iFVG Baixa", GroupName = "08. Visual", Order = 5)]
        public int OpacidadeIFVGBaixa { get; set; }

        [NinjaScriptProperty]
        [Range(1, 10)]
        [Display(Name = "Espessura contorno FVG Alta", GroupName = "08. Visual", Order = 10)]
        public int EspessuraContornoFVGAlta { get; set; }

        [NinjaScriptProperty]
        [Range(0, 100)]
        [Display(Name = "Opacidade contorno FVG Alta", GroupName = "08. Visual", Order = 11)]
        public int OpacidadeContornoFVGAlta { get; set; }

        [NinjaScriptProperty]
        [Range(1, 10)]
        [Display(Name = "Espessura contorno FVG Baixa", GroupName = "08. Visual", Order = 12)]
        public int EspessuraContornoFVGBaixa { get; set; }

        [NinjaScriptProperty]
        [Range(0, 100)]
        [Display(Name = "Opacidade contorno FVG Baixa", GroupName = "08. Visual", Order = 13)]
        public int OpacidadeContornoFVGBaixa { get; set; }

        [NinjaScriptProperty]
        [Range(1, 10)]
        [Display(Name = "Espessura contorno iFVG Alta", GroupName = "08. Visual", Order = 14)]
        public int EspessuraContornoIFVGAlta { get; set; }

        [NinjaScriptProperty]
        [Range(0, 100)]
        [Display(Name = "Opacidade contorno iFVG Alta", GroupName = "08. Visual", Order = 15)]
        public int OpacidadeContornoIFVGAlta { get; set; }

        [NinjaScriptProperty]
        [Range(1, 10)]
        [Display(Name = "Espessura contorno iFVG Baixa", GroupName = "08. Visual", Order = 16)]
        public int EspessuraContornoIFVGBaixa { get; set; }

        [NinjaScriptProperty]
        [Range(0, 100)]
        [Display(Name = "Opacidade contorno iFVG Baixa", GroupName = "08. Visual", Order = 17)]
        public int OpacidadeContornoIFVGBaixa { get; set; }

        /// <summary>
        /// XmlIgnore keeps the brush properties out of XML serialization of the settings.
        /// </summary>
        [XmlIgnore]
        [Display(Name = "Cor FVG Alta", GroupName = "09. Cores", Order = 1)]
        public Brush CorFVGAlta { get; set; }

        [XmlIgnore]
        [Display(Name = "Cor FVG Baixa", GroupName = "09. Cores", Order = 2)]
        public Brush CorFVGBaixa { get; set; }

        [XmlIgnore]
        [Display(Name = "Cor iFVG Alta", GroupName = "09. Cores", Order = 3)]
        public Brush CorIFVGAlta { get; set; }

        [XmlIgnore]
        [Display(Name = "Cor iFVG Baixa", GroupName = "09. Cores", Order = 4)]
        public Brush CorIFVGBaixa { get; set; }

        [XmlIgnore]
        [Display(Name = "Cor contorno FVG Alta", GroupName = "09. Cores", Order = 5)]
        public Brush CorContornoFVGAlta { get; set; }

        [XmlIgnore]
        [Display(Name = "Cor contorno FVG Baixa", GroupName = "09. Cores", Order = 6)]
        public Brush CorContornoFVGBaixa { get; set; }

        [XmlIgnore]
        [Display(Name = "Cor contorno iFVG Alta", GroupName = "09. Cores", Order = 7)]
        public Brush CorContornoIFVGAlta { get; set; }

        [XmlIgnore]
        [Display(Name = "Cor contorno iFVG Baixa", GroupName = "09. Cores", Order = 8)]
        public Brush CorContornoIFVGBaixa { get; set; }

        [XmlIgnore]
        [Display(Name = "Cor linha média", GroupName = "09. Cores", Order = 9)]
        public Brush CorLinhaMedia { get; set; }

        #endregion
    }
}
