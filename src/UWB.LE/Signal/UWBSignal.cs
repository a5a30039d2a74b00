/*
 * Turns sampled UWB packet data into a repetition rate per minute. FIR filters a buffer by direct
 * convolution, and LastPacketFIR joins the newest packets so the latest one is filtered with
 * earlier samples as its history. The rate is then estimated either in time, from mean crossings
 * or from alternating peaks and valleys, or in frequency, from the weighted centre of the main
 * spectral lobe. The threshold overload of SpatialFrequencyPV passes valley spacings to
 * StatisticalPeriodic. StatisticalPeriodic keeps up to ten spacings in the static Periodic list
 * across calls, so results depend on earlier calls until SpatialFrequencyPVClear empties that
 * list.
 */
using System;
using System.Collections.Generic;
using Meta.Numerics.Statistics;
using UWB.LE.Packet;
using UWB.Util;
using System.Linq;

namespace UWB.Signal
{
    class UWBSignal
    {

        /// <summary>
        /// Computes y[n] as the sum of b[k]·x[n−k], treating samples before the start as zero, so
        /// the output has the length of x; e.g. b={0.5,0.5} and x={2,4,6} give {1,3,5}.
        /// </summary>
        public static double[] FIR(double[] b, double[] x)
        {
            int M = b.Length;
            int L = x.Length;
            double[] y = new double[L];
            // calculation of y = filtered signal
            for (int n = 0; n < L; n++)
            {
                double z = 0;
                for (int k = M - 1; k >= 0; k--)
                {
                    if (n - k >= 0)
                    {
                        z = z + b[k] * x[n - k];
                    }
                }
                y[n] = z;
            }
            return y;
        }


        /// <summary>
        /// Uses the same sum but computes only the last nLast outputs, which equal the tail of the
        /// full FIR; the example above with nLast=1 returns {5}. The start index L−nLast must not
        /// be negative, so nLast may be at most x.Length.
        /// </summary>
        public static double[] FIR(double[] b, double[] x, int nLast)
        {
            int M = b.Length;
            int L = x.Length;
            double[] y = new double[nLast];
            // calculation of y = filtered signal
            for (int n = L - nLast; n < L; n++)
            {
                double z = 0;
                for (int k = M - 1; k >= 0; k--)
                {
                    if (n - k >= 0)
                    {
                        z = z + b[k] * x[n - k];
                    }
                }
                y[n - L + nLast] = z;
            }
            return y;
        }
        

        /// <summary>
        /// Holds the history of peak spacings for StatisticalPeriodic; it grows across calls, is
        /// cut to the last ten entries there, and is emptied only by SpatialFrequencyPVClear.
        /// </summary>
        static List<double> Periodic = new List<double>();


        /// <summary>
        /// Filters the newest packet with enough older packets in front to cover the filter's
        /// memory, then returns only the newest packet's n outputs; returns null for a null or
        /// empty list.
        /// </summary>
        public static List<double> LastPacketFIR(List<UWBPacket> uwbPackets, double[] firCoef)
        {
            if (uwbPackets == null || uwbPackets.Count == 0)
            {
                return null;
            }
            int n = uwbPackets[0].Data.Length;
            int m = firCoef.Length;
            // Counts packets in the window using integer division: n=100 with 31 taps gives
            // 131/100+1 = 2 packets, and with 250 taps gives 350/100+1 = 4.
            int nPackets = (n + m) / n + 1;
            double[] totalData = new double[nPackets * n];
            for (int i = 0; i < nPackets; i++)
            {
                // Counts back from the end of the list; the index is negative when there are fewer
                // packets than the window, and those leading slots are zero-filled as if the
                // signal started silent.
                int lastIdx = uwbPackets.Count - nPackets + i;
                if (lastIdx < 0)
                {
                    for (int j = 0; j < n; j++)
                    {
                        totalData[i * n + j] = 0;
                    }
                    continue;
                }
                for (int j = 0; j < n; j++)
                {
                    // Reads n values from every packet, with n taken from the first packet's
                    // Data.Length.
                    totalData[i * n + j] = uwbPackets[lastIdx].Data[j];
                }
            }
            double[] result = FIR(firCoef, totalData);
            List<double> resultSplit = new List<double>();
            for (int j = 0; j < n; j++)
            {
                // The last n outputs belong to the newest packet, the one at the end of the
                // window.
                resultSplit.Add(result[result.Length - n + j]);
            }
            return resultSplit;
        }


        /// <summary>
        /// 영교차를 통한 주파수 계산
        /// </summary>
        public static double SpatialFrequencyZC(double[] signals, double sampleRate)
        {
            double avg = signals.Average();
            List<int> pick = new List<int>();
            // Scanning begins at index 250 and stops one short of the end so that i+1 stays in
            // range.
            for (int i = 250; i < signals.Length - 1; i++)
            {
                // Both tests match only falling crossings of the mean (above to at-or-below, or
                // at-or-above to below), so a clean cycle adds one index.
                if (signals[i] > avg && signals[i + 1] <= avg
                    || signals[i] >= avg && signals[i + 1] < avg)
                {
                    pick.Add(i);
                }
            }
            // At least three crossings are needed; with fewer the method returns 0.
            if (pick.Count <= 2)
            {
                return 0;
            }
            // Divides cycles by the span in samples and scales to per minute: sampleRate 100 with
            // crossings at 300, 400 and 500 gives 2·60·100/200 = 60.
            return (pick.Count - 1) * 60 * sampleRate / (pick[pick.Count - 1] - pick[0]);
        }


        /// <summary>
        /// Alternates between hunting a peak and a valley, records only the peak indices, and turns
        /// their spacing into a per-minute rate as above; returns 0 for fewer than two peaks.
        /// </summary>
        public static double SpatialFrequencyPV(double[] signals, double sampleRate)
        {
            int modePV = 0;
            List<int> pick = new List<int>();
            // The margin of sampleRate samples on each side keeps the ±64 comparisons inside the
            // array when sampleRate is at least 64.
            for (int i = (int)sampleRate; i < signals.Length - sampleRate - 1; i++)
            {
                switch (modePV % 2)
                {
                    case 0:
                        // A peak must beat its neighbours and the samples 32 away, and those must
                        // in turn beat the samples 64 away, so both sides rise steadily toward it.
                        if (signals[i] > signals[i - 1] && signals[i] > signals[i + 1]
                            && signals[i] > signals[i - 32] && signals[i] > signals[i + 32]
                            && signals[i - 32] > signals[i - 64] && signals[i + 32] > signals[i + 64])
                        {
                            pick.Add(i);
                            modePV++;
                            // Jumps sampleRate samples, plus the loop increment, past the extremum
                            // so the same hump is not found again.
                            i += (int)sampleRate;
                        }
                        break;
                    case 1:
                        if (signals[i] < signals[i - 1] && signals[i] < signals[i + 1]
                            && signals[i] < signals[i - 32] && signals[i] < signals[i + 32]
                            && signals[i - 32] < signals[i - 64] && signals[i + 32] < signals[i + 64])
                        {
                            modePV++;
                            i += (int)sampleRate;
                        }
                        break;
                }
            }
            if (pick.Count < 2)
            {
                return 0;
            }
            return (pick.Count - 1) * 60 * sampleRate / (pick[pick.Count - 1] - pick[0]);
        }


        /// <summary>
        /// Empties the spacing history so later StatisticalPeriodic calls start fresh.
        /// </summary>
        public static void SpatialFrequencyPVClear()
        {
            Periodic.Clear();
        }

        /// <summary>
        /// Looks for alternating peaks and valleys whose swing passes both thAmp and 1.6 standard
        /// deviations of the whole signal. It records the valley indices and turns their averaged
        /// spacing into a per-minute rate, returning -1 when StatisticalPeriodic gives 0.
        /// </summary>
        public static double SpatialFrequencyPV(double[] signals, double sampleRate, double thAmp, double maxHz, double minHz)
        {
            int modePV = 0;
            List<int> pick = new List<int>();
            double valuePrev = -999999;
            double thIgnore = thAmp / 2;

            // 최대 표본 간격보다 등장 하면 안됨 (해당 거리보다 작게 계산)
            if (maxHz < minHz)
            {
                double swap = maxHz;
                maxHz = minHz;
                minHz = swap;
            }
            // Converts the rate bounds into sample windows: sampleRate 100, minHz 0.5 and maxHz 2
            // give idxLR=(int)200.5/2=100, idxLRead=50/2/2=12 and idxLRead2=6.
            int idxLR = (int)(sampleRate / minHz + 0.5) / 2;
            int idxLRead = (int)(sampleRate / maxHz + 0.5) / 2 / 2;
            int idxLRead2 = idxLRead / 2;
            double stdev = Univariate.StandardDeviation(signals) * 1.6;

            // Because the bounds were swapped into order, idxLRead is never larger than idxLR, so
            // the margin keeps i±idxLRead inside the array.
            for (int i = idxLR; i < signals.Length - idxLR - 1; i++)
            {
                switch (modePV % 2)
                {
                    case 0:
                        if (signals[i] > signals[i - 1] && signals[i] > signals[i + 1]
                            && signals[i] > signals[i - idxLRead2]
                            && signals[i] > signals[i + idxLRead2]
                            && signals[i - idxLRead2] > signals[i - idxLRead]
                            && signals[i + idxLRead2] > signals[i + idxLRead])
                        {
                            // The first peak is skipped while it is below thAmp/2, since there is
                            // no earlier valley to measure a swing from.
                            if (valuePrev == -999999 && signals[i] < thIgnore)
                            {
                                continue;
                            }
                            double difVal = Math.Abs(valuePrev - signals[i]);
                            // Later peaks must rise above the last accepted valley by at least
                            // thAmp and at least the scaled deviation; continue drops the
                            // candidate without jumping ahead.
                            if (valuePrev != -999999 && (difVal < thAmp || difVal < stdev))
                            {
                                continue;
                            }

                            modePV++;
                            valuePrev = signals[i];
                            i += idxLRead;
                        }
                        break;

                    case 1:
                        if (signals[i] < signals[i - 1] && signals[i] < signals[i + 1]
                            && signals[i] < signals[i - idxLRead2]
                            && signals[i] < signals[i + idxLRead2]
                            && signals[i - idxLRead2] < signals[i - idxLRead]
                            && signals[i + idxLRead2] < signals[i + idxLRead])
                        {
                            // The drop from the previous peak must pass both thresholds before the
                            // valley index goes into pick.
                            double difVal = Math.Abs(valuePrev - signals[i]);
                            if (valuePrev == -999999 || difVal >= thAmp && difVal >= stdev)
                            {
                                pick.Add(i);
                                modePV++;
                                valuePrev = signals[i];
                                i += idxLRead;
                            }
                        }
                        break;
                }
            }

            int historyMaxSize = 2;
            // Each history entry spans two valley gaps, and StatisticalPeriodic divides by 2 to
            // give one period in samples.
            double periodic = StatisticalPeriodic(pick, sampleRate, historyMaxSize);
            if (periodic == 0)
            {
                return -1;
            }

            // For example, a period of 100 samples at sampleRate 100 gives 60 per minute.
            return (60 * sampleRate) / periodic;
        }



        /// <summary>
        /// Appends each distance spanning nPeriodic steps of peak to the shared history and drops
        /// outliers. It returns the mean of up to five remaining spacings divided by nPeriodic, the
        /// samples per single period, or 0 when fewer than two entries remain at either check.
        /// </summary>
        public static double StatisticalPeriodic(List<int> peak, double sampleRate, int nPeriodic)
        {
            for (int i = 0; i < peak.Count() - nPeriodic; i++)
            {
                // Valleys at 0, 100, 200 and 300 with nPeriodic 2 add 200 and 200.
                Periodic.Add(peak[i + nPeriodic] - peak[i]);
            }
            if (Periodic.Count() < 2)
            {
                return 0;
            }
            if (Periodic.Count() > 10)
            {
                // Keeps only the ten most recent spacings; the new list replaces the shared field.
                Periodic = Periodic.Skip(Periodic.Count() - 10).ToList();
            }


            double stdev = new Sample(Periodic.ToArray()).StandardDeviation * 1;
            // The floor of sampleRate/10 keeps equal spacings, whose deviation is 0, from all
            // failing the strict test: 200 and 200 at sampleRate 100 both pass and give 200/2 =
            // 100.
            stdev = Math.Max(stdev, sampleRate / 10);
            List<double> picked = new List<double>();

            double average = Periodic.Average();

            foreach (double period in Periodic)
            {
                if (Math.Abs(period - average) < stdev)
                {
                    picked.Add(period);
                }
            }
            if (picked.Count() < 2)
            {
                return 0;
            }
            if (picked.Count() > 5)
            {
                picked = picked.Skip(picked.Count() - 5).ToList();
            }
            return picked.Average() / nPeriodic;
        }



        /// <summary>
        /// Estimates the dominant rate per minute from a magnitude spectrum as the
        /// amplitude-weighted centre of its main lobe. It returns 0 for a null spectrum, and -1, -2
        /// or -3 when several lobes exist and the main one is too wide, holds too small a share, or
        /// is not sharp enough.
        /// </summary>
        public static double SpectrumFrequencyP(double[] spectrum, double sampleRate, double fcut0, double fcutn)
        {
            if (spectrum == null)
            {
                return 0;
            }
            int freqMaxIdx = 0;
            double freqMaxAmp = 0;
            double freqCenter = 0;
            double denominator = 0;


            // Converts per-minute cut-offs to bins: Length 1024, sampleRate 100 and fcut0 40 give
            // 1024·40/100/60 ≈ 6.8, so bin 6; fcutn 200 gives bin 34, and the band is [6, 34).
            int cutLowerBoundIdx = (int)(spectrum.Length * fcut0 / sampleRate / 60);
            int cutUpperBoundIdx = (int)(spectrum.Length * fcutn / sampleRate / 60);

            for (int i = cutLowerBoundIdx; i < cutUpperBoundIdx; i++)
            {
                double spectrumValue = spectrum[i];
                if (spectrumValue > freqMaxAmp)
                {
                    freqMaxAmp = spectrumValue;
                    freqMaxIdx = i;
                }
            }

            int freqMaxIdx2 = freqMaxIdx / 2;
            int freqMaxIdx3 = freqMaxIdx / 3;
            double freqMaxAmpH = spectrum[freqMaxIdx] * 1 / 2;
            // If the bin at one third of the peak index, or a neighbour, exceeds half the peak,
            // that lower bin is taken as the fundamental; otherwise the half bin is tried. A peak
            // at 30 with bin 10 above half moves the centre to 10.
            if (freqMaxIdx3 > 0 && (spectrum[freqMaxIdx3] > freqMaxAmpH || spectrum[freqMaxIdx3 - 1] > freqMaxAmpH || spectrum[freqMaxIdx3 + 1] > freqMaxAmpH))
            {
                freqMaxIdx = freqMaxIdx3;
            }
            else if (freqMaxIdx2 > 0 && (spectrum[freqMaxIdx2] > freqMaxAmpH || spectrum[freqMaxIdx2 - 1] > freqMaxAmpH || spectrum[freqMaxIdx2 + 1] > freqMaxAmpH))
            {
                freqMaxIdx = freqMaxIdx2;
            }

            // The half-height level stays based on the band maximum even when the index moved to a
            // lower bin.
            double halfMaxAmp = freqMaxAmp / 2;

            int singlePeakDetector = 0;
            // Counts upward crossings of half height in the band, which is how many lobes rise
            // above it; a count of 0 or 1 skips all three rejections below.
            for (int i = cutLowerBoundIdx; i < cutUpperBoundIdx; i++)
            {
                if (spectrum[i] < halfMaxAmp && spectrum[i + 1] > halfMaxAmp)
                {
                    singlePeakDetector++;
                }
            }
            // Each walk steps outward from the chosen bin and stops on the first bin at or below
            // half height, or at an array end, so both edge bins are included in the centroid.
            int halfMaxLeftIdx = freqMaxIdx;
            int halfMaxRightIdx = freqMaxIdx;
            // Sets the width limit to the number of bins for 20 per minute: 1024·20/100/60 ≈ 3.4,
            // so 3.
            int minLength = (int)(spectrum.Length * 20 / sampleRate / 60);
            while (halfMaxLeftIdx > 0 && spectrum[--halfMaxLeftIdx] > halfMaxAmp) ;
            while (halfMaxRightIdx < spectrum.Count() - 1 && spectrum[++halfMaxRightIdx] > halfMaxAmp) ;

            if (singlePeakDetector > 1 && halfMaxRightIdx - halfMaxLeftIdx > minLength)
            {
                return -1;
            }

            for (int i = halfMaxLeftIdx; i <= halfMaxRightIdx; i++)
            {
                freqCenter += spectrum[i] * i;
                denominator += spectrum[i];
            }

            double spectrumSum = spectrum.Sum();
            double spectrumRatio = denominator / spectrumSum;
            if (singlePeakDetector > 1 && spectrumRatio < 0.03)
            {
                return -2;
            }

            // Divides the mean level inside the lobe by the mean level outside it; a ratio below
            // 25 counts as a lobe that does not stand out.
            double sharpness = denominator / (halfMaxRightIdx - halfMaxLeftIdx) / ((spectrumSum - denominator) / (spectrum.Length - (halfMaxRightIdx - halfMaxLeftIdx)));
            if (singlePeakDetector > 1 && sharpness < 25)
            {
                return -3;
            }

            // Scales the centroid bin back to per minute: a centroid of 10.24 with Length 1024 and
            // sampleRate 100 gives 10.24·6000/1024 = 60.
            return freqCenter / denominator * sampleRate * 60 / spectrum.Length;
        }
    }
}
