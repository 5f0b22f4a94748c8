// Stand-in for NAudio.Midi's MidiIn, built in its place where there is no Windows MIDI: the keyboards are
// the entries of the folder named by JAMPIANO_MIDI, in name order, each a file or FIFO of three-byte MIDI
// messages (status, data1, data2).
using System.Runtime.InteropServices;

namespace NAudio.Midi
{
    public struct MidiInCapabilities{public string ProductName{get;internal set;}}

    public class MidiInMessageEventArgs(int message):EventArgs{public int RawMessage{get;}=message;}

    public class MidiIn:IDisposable
    {
        [DllImport("libc")]static extern int open(string path,int flags);
        [DllImport("libc")]static extern int close(int fd);
        readonly string path;
        volatile bool disposed;
        public event EventHandler<MidiInMessageEventArgs>? MessageReceived;

        static string[] Entries()
        {
            var folder=Environment.GetEnvironmentVariable("JAMPIANO_MIDI");
            return folder is null||!Directory.Exists(folder)?[]:[..Directory.GetFileSystemEntries(folder).OrderBy(p=>p,StringComparer.Ordinal)];
        }

        public static int NumberOfDevices=>Entries().Length;

        public static MidiInCapabilities DeviceInfo(int index)=>new(){ProductName=Path.GetFileName(Entries()[index])};

        // Throws, as opening an unplugged device does, when the entry is gone.
        public MidiIn(int index){path=Entries()[index];}

        public void Start()=>new Thread(()=>
        {
            byte[] message=new byte[3];
            try
            {
                // A FIFO is opened again each time its writer closes it; a file is read once.
                for(bool fifo=true;fifo&&!disposed;)
                {
                    using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite,1);fifo=!stream.CanSeek;
                    while(!disposed&&stream.ReadAtLeast(message,3,false)==3)
                        MessageReceived?.Invoke(this,new(message[0]|message[1]<<8|message[2]<<16));
                }
            }
            // An entry that is gone or cannot be read goes quiet, as an unplugged device does.
            catch(Exception){}
        }){IsBackground=true}.Start();

        public void Dispose()
        {
            // Opening the FIFO for writing without blocking (O_WRONLY|O_NONBLOCK) and closing it again
            // releases a reader still waiting for a writer, so it ends instead of taking the next message.
            disposed=true;int fd=open(path,0x801);if(fd>=0)close(fd);
        }
    }
}
