/*
 * Tests QuestLink against a headset the test plays itself over loopback TCP: each test pairs
 * through Pair, then checks that pairing takes the reply's sample rate or fails, that keyboard
 * MIDI reaches the headset as three-byte packets, that PCM from the headset comes out of Mix, and
 * that Pump ends when the session drops.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Polyfills;
using Xunit;

namespace JamPiano.Windows.Tests
{
    public class QuestLinkTests
    {
        // Pairs a QuestLink with a headset played by the test: it checks the hello line and answers with reply.
        static async Task<(QuestLink link,TcpClient headset)> Pair(string reply)
        {
            // Port 0 lets the system pick a free port, which is handed to Connect; the finally
            // stops the listener whether pairing succeeds or throws.
            var listener=new TcpListener(IPAddress.Loopback,0);listener.Start();
            try
            {
                var link=new QuestLink();
                var connecting=link.Connect(IPAddress.Loopback,"12345678",CancellationToken.None,((IPEndPoint)listener.LocalEndpoint).Port);
                // Fourteen bytes is the whole hello: five for "JAM2 ", eight code digits and the
                // newline.
                var headset=await listener.AcceptTcpClientAsync();byte[] hello=new byte[14];
                await headset.GetStream().ReadExactlyAsync(hello);Assert.Equal("JAM2 12345678\n",Encoding.ASCII.GetString(hello));
                await headset.GetStream().WriteAsync(Encoding.ASCII.GetBytes(reply));
                // Connect is awaited only after the reply is written, so the link has an answer to
                // read.
                await connecting;return (link,headset);
            }
            finally{listener.Stop();}
        }

        [Fact]
        public async Task PairingTakesTheRateAndRefusesAWrongCodeOrRate()
        {
            var (link,headset)=await Pair("JAM2 44100\n");
            using(link)using(headset)Assert.Equal(44100,link.Mix.WaveFormat.SampleRate);
            // A refusal and a rate of 4000 both make pairing throw PairingException, while 44100
            // above is taken.
            await Assert.ThrowsAsync<PairingException>(()=>Pair("!\n"));
            await Assert.ThrowsAsync<PairingException>(()=>Pair("JAM2 4000\n"));
        }

        [Fact]
        public async Task KeysGoToTheHeadsetWithoutTheirChannel()
        {
            var (link,headset)=await Pair("JAM2 48000\n");
            using(link)using(headset)
            {
                _=link.Pump(CancellationToken.None);
                // Channel 2 still holds note 60 when channel 1 lets it go, so only its own release sends the
                // note-off; CC 123 releases note 64, and the keyboard going away sends 254 0.
                link.Midi(0x91|60<<8|100<<16);link.Midi(0x92|60<<8|90<<16);link.Midi(0x81|60<<8);link.Midi(0x92|60<<8);
                link.Midi(0x90|64<<8|80<<16);link.Midi(0xB0|123<<8);link.KeyboardChanged(false);
                // Six packets of three bytes; every expected status byte carries channel 0,
                // whatever channel the key came in on.
                byte[] sent=new byte[18];await headset.GetStream().ReadExactlyAsync(sent);
                Assert.Equal(new byte[]{0x90,60,100,0x90,60,90,0x80,60,0,0x90,64,80,0x80,64,0,254,0,0},sent);
            }
        }

        [Fact]
        public async Task LessonFramesFromTheHeadsetComeOutOfTheMix()
        {
            var (link,headset)=await Pair("JAM2 48000\n");
            using(link)using(headset)
            {
                _=link.Pump(CancellationToken.None);
                byte[] frame=[..Enumerable.Range(0,1024).SelectMany(i=>BitConverter.GetBytes((short)(i*31-16000)))];
                await headset.GetStream().WriteAsync(frame);
                float[] heard=[];
                // Polls every 20 ms for about 5 seconds until the mix is no longer silent; 512
                // stereo frames hold the 1024 samples sent, each short divided by 32768.
                for(int tries=0;tries<250&&heard.All(s=>s==0);tries++){await Task.Delay(20);heard=PianoMixTests.Play(link.Mix,512);}
                Assert.Equal(Enumerable.Range(0,1024).Select(i=>(i*31-16000)/32768f),heard);
            }
        }

        /// <summary>
        /// Waits up to 5 seconds and requires the pump to have ended faulted or canceled, not
        /// completed normally.
        /// </summary>
        static async Task Ends(Task pump){Assert.Same(pump,await Task.WhenAny(pump,Task.Delay(5000)));Assert.True(pump.IsFaulted||pump.IsCanceled);}

        [Fact]
        public async Task PumpEndsWhenTheHeadsetClosesOrTheSessionIsInterrupted()
        {
            var (link,headset)=await Pair("JAM2 48000\n");
            using(link){var pump=link.Pump(CancellationToken.None);headset.Close();await Ends(pump);}
            (link,headset)=await Pair("JAM2 48000\n");
            using(link)using(headset){var pump=link.Pump(CancellationToken.None);link.Interrupt();await Ends(pump);}
        }
    }
}
