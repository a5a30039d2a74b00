/*
 * Rebuilds 64-sample packets from byte frames that each carry one sample. Access is locked, so
 * concurrent callers share the buffer safely.
 */
using System;
using System.Collections.Generic;

namespace UWB.LE.Packet
{
    class UWBPacketParse1 : UWBPacketParse
    {
        object locker = new Object();

        List<Int16> Data = new List<short>();

        public override void AppendPacket(byte[] packet)
        {
            lock (locker)
            {
                // Byte 5 must equal the current sample count, so assembly only starts at position
                // 0.
                if (Data.Count == 0 && packet[05] != 0)
                    return;

                if (Data.Count != packet[05])
                {
                    Data.Clear();
                    return;
                }

                // The sample is little-endian: bytes 0x34, 0x12 give 0x1234.
                Data.Add((Int16)(packet[09] + packet[10] * 256));

                if(Data.Count == 64 && OnCompletePacketReceived != null)
                {
                    OnCompletePacketReceived(new UWBPacket() { Data = Data.ToArray() });
                    Data.Clear();
                }
            }
        }
    }
}
