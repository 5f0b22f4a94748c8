// Stand-in for NAudio.Wasapi's default output and WasapiOut, built in their place where there is no Windows
// audio: the headphones are the WAV file named by JAMPIANO_HEADPHONES, written in real time while playing.
using System.Diagnostics;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow{Render,Capture,All}
    public enum Role{Console,Multimedia,Communications}
    public enum AudioClientShareMode{Shared,Exclusive}

    public class MMDevice:IDisposable
    {
        internal MMDevice(string path){ID=Path.GetFullPath(path);FriendlyName=Path.GetFileName(path);}
        public string ID{get;}
        public string FriendlyName{get;}
        public void Dispose(){}
    }

    public class MMDeviceEnumerator:IDisposable
    {
        // Throws, as on a PC with no output, when JAMPIANO_HEADPHONES is unset.
        public MMDevice GetDefaultAudioEndpoint(DataFlow flow,Role role)=>
            new(Environment.GetEnvironmentVariable("JAMPIANO_HEADPHONES")??throw new InvalidOperationException("No audio output: set JAMPIANO_HEADPHONES."));
        public void Dispose(){}
    }
}

namespace NAudio.Wave
{
    using NAudio.CoreAudioApi;

    // A file has no share mode or event sync to choose.
#pragma warning disable CS9113
    public class WasapiOut(MMDevice device,AudioClientShareMode shareMode,bool useEventSync,int latency):IDisposable
    {
        IWaveProvider? source;
        Thread? playing;
        volatile bool stopped;
        public event EventHandler<StoppedEventArgs>? PlaybackStopped;

        public void Init(IWaveProvider provider)=>source=provider;

        public void Play()
        {
            var format=source!.WaveFormat;
            var file=new WaveFileWriter(new FileStream(device.ID,FileMode.Create,FileAccess.Write,FileShare.Read),format);
            playing=new Thread(()=>
            {
                // Pulls latency ms at a time and waits until the clock has played what was written.
                // Flushing keeps the file a readable WAV while it grows.
                byte[] buffer=new byte[format.AverageBytesPerSecond*latency/1000/format.BlockAlign*format.BlockAlign];
                var clock=Stopwatch.StartNew();long written=0;Exception? error=null;
                try
                {
                    for(int count;!stopped&&(count=source.Read(buffer,0,buffer.Length))>0;)
                    {
                        file.Write(buffer,0,count);file.Flush();written+=count;
                        long ahead=written*1000/format.AverageBytesPerSecond-clock.ElapsedMilliseconds;
                        if(ahead>0)Thread.Sleep((int)ahead);
                    }
                }
                catch(Exception e){error=e;}
                file.Dispose();PlaybackStopped?.Invoke(this,new(error));
            }){IsBackground=true};
            playing.Start();
        }

        public void Dispose(){stopped=true;playing?.Join();}
    }
}
