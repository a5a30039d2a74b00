/*
 * Holds one packet's 16-bit samples and appends them to a named text file, skipping an empty name.
 */
using UWB.Util;
using System;

namespace UWB.LE.Packet
{
    public class UWBPacket
    {
        public Int16[] Data;
 
        public void AppendTextFile(string fileName)
        {
            if (fileName == "")
                return;
            UWBStorage.AppendTextFile(fileName, Data); 
        }
    }
}
