// Stand-in for the Xam.Plugin.SimpleAudioPlayer package (the phone's audio device), which the
// package registry here does not serve. Only the members UWB.LE calls: a player reads its sound into
// memory; there is no speaker here, so nothing plays.
using System.IO;

namespace Plugin.SimpleAudioPlayer
{
    public static class CrossSimpleAudioPlayer
    {
        public static ISimpleAudioPlayer CreateSimpleAudioPlayer()
        {
            return new SimpleAudioPlayer();
        }
    }

    public interface ISimpleAudioPlayer
    {
        bool Load(Stream audioStream);
    }

    class SimpleAudioPlayer : ISimpleAudioPlayer
    {
        byte[] _sound;

        public bool Load(Stream audioStream)
        {
            if (audioStream == null)
                return false;
            using (var memory = new MemoryStream())
            {
                audioStream.CopyTo(memory);
                _sound = memory.ToArray();
            }
            return _sound.Length > 0;
        }
    }
}
