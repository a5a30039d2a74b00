/*
 * Unit tests of the packet parser, wave joining, the FIR filter, the two rate estimators,
 * periodicity statistics and MainPage's auto-correlation, all on synthetic 64 Hz input.
 * SpatialFrequencyPVClear is called before each sequence of SpatialFrequencyPV or
 * StatisticalPeriodic calls, so that earlier results do not affect the next check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UWB.LE.Packet;
using UWB.Signal;
using Xunit;

namespace UWB.LE.Tests
{
    /// <summary>The signal rules the jobs rest on; UWBSignal keeps a history, so these run in turn.</summary>
    public class SignalTests
    {
        /// <summary>
        /// A 20-byte notification with the sample's place in its packet at byte 5 and the 16-bit
        /// sample at bytes 9 and 10, low byte first: -3000 is 0xF448, so byte 9 is 0x48 and byte 10
        /// is 0xF4.
        /// </summary>
        static byte[] Notification(int place, short sample)
        {
            var value = new byte[20];
            value[5] = (byte)place;
            value[9] = (byte)sample;
            value[10] = (byte)(sample >> 8);
            return value;
        }

        static double[] Sine(double hz, double seconds, double amplitude = 1000)
        {
            // seconds times 64 samples, sample n taken at n/64 seconds; e.g. 2.5 seconds gives 160
            // samples.
            return Enumerable.Range(0, (int)(seconds * 64)).Select(n => amplitude * Math.Sin(2 * Math.PI * hz * n / 64)).ToArray();
        }

        [Fact]
        public void PacketParseGathersSixtyFourSamplesInPlaceAndDropsAPacketOutOfPlace()
        {
            var packets = new List<UWBPacket>();
            var parse = new UWBPacketParse1 { OnCompletePacketReceived = packets.Add };
            parse.AppendPacket(Notification(5, 1));            // mid-packet: waits for place 0
            for (int i = 0; i < 10; i++)
                parse.AppendPacket(Notification(i, 7));
            parse.AppendPacket(Notification(20, 7));           // out of place: the ten are dropped
            for (int i = 0; i < 64; i++)
                parse.AppendPacket(Notification(i, (short)(i * 100 - 3000)));

            var packet = Assert.Single(packets);
            Assert.Equal(Enumerable.Range(0, 64).Select(i => (short)(i * 100 - 3000)), packet.Data);
        }

        [Fact]
        public void WaveFromPackagesJoinsThePacketsInOrder()
        {
            var packets = new List<UWBPacket> { new UWBPacket { Data = new short[] { 1, -2 } }, new UWBPacket { Data = new short[] { 3, 4 } } };
            // Both forms join the packets' samples end to end.
            Assert.Equal(new short[] { 1, -2, 3, 4 }, UWBPacketParse.WaveFromPackages(packets));
            Assert.Equal(new double[] { 1, -2, 3, 4 }, UWBPacketParse.WaveFromPackagesAsDouble(packets));
            // An empty list gives null in the double form.
            Assert.Null(UWBPacketParse.WaveFromPackagesAsDouble(new List<UWBPacket>()));
        }

        [Fact]
        public void FirFiltersFromRestAndItsLastFormAgrees()
        {
            var b = new[] { 0.5, 0.25, 0.125 };
            // An impulse gives the coefficients back and then zeros, so filtering starts from a
            // zero history.
            Assert.Equal(new[] { 0.5, 0.25, 0.125, 0, 0 }, UWBSignal.FIR(b, new double[] { 1, 0, 0, 0, 0 }));

            // A ramp is added so the input is not purely periodic.
            var x = Sine(1.2, 3).Select((v, n) => v + n).ToArray();
            var full = UWBSignal.FIR(b, x);
            // The three-argument form gives only the last 64 outputs, and they must equal the tail
            // of filtering the whole input.
            Assert.Equal(full.Skip(x.Length - 64), UWBSignal.FIR(b, x, 64));
        }

        [Fact]
        public void SpatialFrequencyFindsTheRateOfAWave()
        {
            // 0.25 Hz over 32 seconds is 15 cycles a minute.
            Assert.InRange(UWBSignal.SpatialFrequencyPV(Sine(0.25, 32), 64), 14.5, 15.5);
            // An all-zero input gives 0.
            Assert.Equal(0, UWBSignal.SpatialFrequencyPV(new double[640], 64));

            UWBSignal.SpatialFrequencyPVClear();
            var heart = Sine(1.2, 20);
            double rate = 0;
            for (int second = 5; second <= 20; second++)
                rate = UWBSignal.SpatialFrequencyPV(heart.Skip((second - 5) * 64).Take(5 * 64).ToArray(), 64, 100, 0.5, 3.0);
            Assert.InRange(rate, 70, 74);

            UWBSignal.SpatialFrequencyPVClear();
            // The same wave at amplitude 20 instead of 1000 gives -1 with these arguments.
            Assert.Equal(-1, UWBSignal.SpatialFrequencyPV(Sine(1.2, 5, 20), 64, 100, 0.5, 3.0));

            // A fast heartbeat: each peak and valley is compared with the one before it, not with a sample after it.
            UWBSignal.SpatialFrequencyPVClear();
            // 2.9 Hz is 174 a minute.
            Assert.InRange(UWBSignal.SpatialFrequencyPV(Sine(2.9, 5), 64, 100, 0.5, 3.0), 170, 180);
        }

        [Fact]
        public void SpectrumFrequencyFindsAPeakAtTheLowestIndexes()
        {
            // 64 bins at 64 samples a second: bin i is i Hz, 60·i a minute.
            var spectrum = new double[64];
            spectrum[1] = 1;
            // A single peak in bin 1 gives 60 a minute.
            Assert.Equal(60, UWBSignal.SpectrumFrequencyP(spectrum, 64, 30, 240));
        }

        [Fact]
        public void StatisticalPeriodicLeavesOutAnOddPeriod()
        {
            UWBSignal.SpatialFrequencyPVClear();
            // Only two positions give 0.
            Assert.Equal(0, UWBSignal.StatisticalPeriodic(new List<int> { 0, 50 }, 64, 1));
            // The gaps are 50, 50, 50, 150, 50, 50; the 150 is left out and the period is 50.
            Assert.Equal(50, UWBSignal.StatisticalPeriodic(new List<int> { 0, 50, 100, 150, 300, 350, 400 }, 64, 1));
            UWBSignal.SpatialFrequencyPVClear();
            // Five evenly spaced positions with 2 as the last argument also give 50.
            Assert.Equal(50, UWBSignal.StatisticalPeriodic(new List<int> { 0, 50, 100, 150, 200 }, 64, 2));
        }

        [Fact]
        public void AutoCorrelationPeaksNearOneForAPeriodicWaveOnly()
        {
            // The page is made without running its constructor, so no UI is built for these calls.
            var page = (MainPage)RuntimeHelpers.GetUninitializedObject(typeof(MainPage));
            // 2.5 seconds of 1.2 Hz, 160 samples, peaks between 0.95 and 1.
            Assert.InRange(page.AutoCorrelationSeries(Sine(1.2, 2.5)).Max(), 0.95, 1.0);

            var random = new Random(3);
            var noise = Enumerable.Range(0, 160).Select(_ => random.NextDouble() - 0.5).ToArray();
            // Seeded noise, so the run is repeatable; its highest value stays at most 0.6.
            Assert.InRange(page.AutoCorrelationSeries(noise).Max(), 0.0, 0.6);
            // 160 samples give 72 values.
            Assert.Equal(72, page.AutoCorrelationSeries(noise).Length);
            // A single sample gives null.
            Assert.Null(page.AutoCorrelationSeries(new double[1]));

            // A series and its exact reverse give -1, to 10 decimal places.
            Assert.Equal(-1, page.ComputeCoeff(new double[] { 1, 2, 3 }, new double[] { 3, 2, 1 }), 10);
            // Series of different lengths throw ArgumentException.
            Assert.Throws<ArgumentException>(() => page.ComputeCoeff(new double[] { 1, 2 }, new double[] { 1, 2, 3 }));
        }
    }
}
