/*
 * Declares the parser base that raises a callback for each completed packet, plus helpers that
 * join packets' samples into one wave.
 */
using System;
using System.Collections.Generic;

namespace UWB.LE.Packet
{
    abstract class UWBWave
    {
        public abstract void AppendPacket(byte[] packet);
    }
    abstract class UWBPacketParse
    {
        public Action<UWBPacket> OnCompletePacketReceived;

        public abstract void AppendPacket(byte[] packet);
        public static Int16[] WaveFromPackages(List<UWBPacket> packages)
        {
            // A null or empty list yields null rather than an empty array.
            if (packages == null || packages.Count == 0)
                return null;

            // The size comes from the first packet alone. For example, 3 packets of 64 samples
            // give 192 slots, and packet i starts at i × 64.
            var data = new Int16[packages.Count * packages[0].Data.Length];
            for(int i = 0; i < packages.Count; ++i)
            {
                packages[i].Data.CopyTo(data, i * packages[i].Data.Length);
            }
            return data;
        }

        public static double[] WaveFromPackagesAsDouble(List<UWBPacket> packages)
        {
            var data = WaveFromPackages(packages);
            if (data == null)
                return null;

            var double_data = new double[data.Length];
            for (int i = 0; i < data.Length; ++i)
                double_data[i] = data[i];
            return double_data;
        }
    }
}
