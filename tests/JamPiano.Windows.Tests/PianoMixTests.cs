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
        public void LessonAndStruckNoteReachTheOutput()
        {
            var mix=new PianoMix(48000);byte[] packet=new byte[2048];
            for(int i=0;i<1024;i++)BitConverter.GetBytes((short)(i*31-16000)).CopyTo(packet,i*2);
            mix.PushLesson(packet);
            Assert.Equal(Enumerable.Range(0,1024).Select(i=>(i*31-16000)/32768f),Play(mix,512));
            Assert.False(Sounds(mix));
            mix.Note(0,60,100);Assert.True(Sounds(mix));
        }
    }
}
