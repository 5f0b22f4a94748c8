// Stands in for the headset at the other end of QuestLink: it listens on 127.0.0.1:39474, pairs with the
// code given as its first argument, prints the packets that the window sends, and streams the lesson file
// given as its second argument (raw 16-bit little-endian stereo PCM at 48000 Hz) back once, at its pace.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

if(args.Length<1){Console.Error.WriteLine("usage: QuestHeadset <pairing code> [lesson.raw]");return 1;}
byte[]? lesson=args.Length>1?File.ReadAllBytes(args[1]):null;
var listener=new TcpListener(IPAddress.Loopback,39474);listener.Start();
Console.WriteLine($"Headset stand-in on 127.0.0.1:39474, pairing code {args[0]}");
while(true)
{
    using var client=listener.AcceptTcpClient();var stream=client.GetStream();
    var hello=new StringBuilder();
    for(int b;hello.Length<24&&(b=stream.ReadByte())>=0&&b!='\n';)hello.Append((char)b);
    if(hello.ToString()!="JAM2 "+args[0]){stream.Write("!\n"u8);Console.WriteLine($"Refused \"{hello}\"");continue;}
    stream.Write("JAM2 48000\n"u8);Console.WriteLine("Paired");
    using var done=new CancellationTokenSource();
    var sending=lesson is null?Task.CompletedTask:Task.Run(()=>
    {
        // Frames of 2048 bytes (512 stereo frames), each sent when the one before has played.
        var clock=Stopwatch.StartNew();
        for(int offset=0,frame=0;offset<lesson.Length&&!done.IsCancellationRequested;offset+=2048,frame++)
        {
            var packet=new byte[2048];Array.Copy(lesson,offset,packet,0,Math.Min(2048,lesson.Length-offset));
            stream.Write(packet);
            var wait=TimeSpan.FromSeconds((frame+1)*512/48000d)-clock.Elapsed;if(wait>TimeSpan.Zero)Thread.Sleep(wait);
        }
    });
    try
    {
        byte[] packet=new byte[3];
        while(true)
        {
            stream.ReadExactly(packet);
            Console.WriteLine(packet[0] switch
            {
                0x90=>$"note on {packet[1]} velocity {packet[2]}",
                0x80=>$"note off {packet[1]}",
                254=>packet[1]==1?"keyboard connected":"keyboard disconnected",
                249=>"keep-alive",
                _=>$"packet {packet[0]} {packet[1]} {packet[2]}"
            });
        }
    }
    catch(Exception e) when(e is IOException or EndOfStreamException){}
    done.Cancel();try{sending.Wait();}catch(AggregateException){}
    Console.WriteLine("Window disconnected; waiting for the next connection");
}
