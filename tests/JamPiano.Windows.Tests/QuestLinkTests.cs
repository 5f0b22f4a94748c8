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
        internal static async Task<(QuestLink link,TcpClient headset)> Pair(string reply)
        {
            var listener=new TcpListener(IPAddress.Loopback,0);listener.Start();
            try
            {
                var link=new QuestLink();
                var connecting=link.Connect(IPAddress.Loopback,"12345678",CancellationToken.None,((IPEndPoint)listener.LocalEndpoint).Port);
                var headset=await listener.AcceptTcpClientAsync();byte[] hello=new byte[14];
                await headset.GetStream().ReadExactlyAsync(hello);Assert.Equal("JAM2 12345678\n",Encoding.ASCII.GetString(hello));
                await headset.GetStream().WriteAsync(Encoding.ASCII.GetBytes(reply));
                await connecting;return (link,headset);
            }
            finally{listener.Stop();}
        }

        [Fact]
        public async Task PairingTakesTheRateAndRefusesAWrongCode()
        {
            var (link,headset)=await Pair("JAM2 44100\n");
            using(link)using(headset)Assert.Equal(44100,link.Mix.WaveFormat.SampleRate);
            await Assert.ThrowsAsync<PairingException>(()=>Pair("!\n"));
        }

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
