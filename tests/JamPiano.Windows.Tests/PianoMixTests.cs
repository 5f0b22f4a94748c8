using NAudio.Wave;
using Xunit;

namespace JamPiano.Windows.Tests
{
    public class PianoMixTests
    {
        // Reads frames of the mix the way the output does, through ToWaveProvider.
        internal static float[] Play(PianoMix mix,int frames)
        {
            byte[] bytes=new byte[frames*8];Assert.Equal(bytes.Length,mix.ToWaveProvider().Read(bytes,0,bytes.Length));
            float[] samples=new float[frames*2];Buffer.BlockCopy(bytes,0,samples,0,bytes.Length);return samples;
        }

        static bool Sounds(PianoMix mix)=>Play(mix,4800).Any(s=>s!=0);

        [Fact]
        public void OverfullLessonRingDropsTheOldestSamples()
        {
            // Nine packets of 1024 samples, packet k holding k, overfill the 8192-sample ring by one packet.
            var mix=new PianoMix(48000);
            for(short k=1;k<=9;k++)mix.PushLesson([..Enumerable.Range(0,1024).SelectMany(_=>BitConverter.GetBytes(k))]);
            Assert.Equal(Enumerable.Range(2,8).SelectMany(k=>Enumerable.Repeat(k/32768f,1024)),Play(mix,4096));
            Assert.False(Sounds(mix));
        }

        [Fact]
        public void ReleasedNoteFadesUnlessThePedalIsDown()
        {
            var mix=new PianoMix(48000);
            mix.Note(0,60,100);Assert.True(Sounds(mix));
            mix.Note(0,60,0);Play(mix,24000);Assert.False(Sounds(mix));
            mix.Sustain(0,true);mix.Note(0,62,100);mix.Note(0,62,0);Play(mix,24000);Assert.True(Sounds(mix));
        }

        [Fact]
        public void AllNotesOffSilencesOnlyItsChannel()
        {
            var mix=new PianoMix(48000);
            mix.Note(0,60,100);mix.Note(1,64,100);
            mix.ResetChannel(0);Assert.True(Sounds(mix));
            mix.ResetChannel(1);Assert.False(Sounds(mix));
        }

        [Fact]
        public void NewNoteTakesTheOldestVoiceWhenAllAreBusy()
        {
            // The oldest of 48 voices is the only one on channel 1; once the 49th note takes it, resetting
            // channel 0 leaves nothing sounding.
            var mix=new PianoMix(48000);
            mix.Note(1,60,100);for(int note=0;note<48;note++)mix.Note(0,note,100);
            mix.ResetChannel(0);Assert.False(Sounds(mix));
        }
    }
}
