/*
 * A Windows Forms companion that reads a USB MIDI keyboard, sends its notes to a headset over TCP,
 * and plays a locally synthesized piano mixed with lesson audio streamed back from the headset.
 * CompanionWindow's timer refreshes the MIDI input list and watches the default Windows output.
 * Connect runs a retry loop: each pass builds a QuestLink, pairs with the code, learns the sample
 * rate, starts WasapiOut on a PianoMix of that rate, and waits in Pump until either direction
 * fails. MIDI callbacks are marshalled to the UI thread, while PianoMix.Read runs on the audio
 * thread, so PianoMix guards its state with one lock.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Channels;
using NAudio.CoreAudioApi;
using NAudio.Midi;
using NAudio.Wave;

namespace JamPiano.Windows
{
    sealed class CompanionWindow:Form
    {
        readonly TextBox host=new(){PlaceholderText="192.168.1.42"};
        readonly TextBox pin=new(){MaxLength=8,UseSystemPasswordChar=true};
        readonly ComboBox devices=new(){DropDownStyle=ComboBoxStyle.DropDownList};
        readonly Label status=new(){Text="Disconnected",AutoSize=true};
        readonly Label input=new(){AutoSize=true};
        readonly Button connect=new(){Text="Connect",AutoSize=true};
        readonly Button disconnect=new(){Text="Disconnect",AutoSize=true,Enabled=false};
        /// <summary>
        /// Each 1.5 s tick rescans MIDI inputs and, while connected, checks the default output
        /// device.
        /// </summary>
        readonly System.Windows.Forms.Timer poll=new(){Interval=1500};
        readonly MMDeviceEnumerator outputs=new();
        MidiIn? keyboard;
        string[] names=[];
        /// <summary>
        /// Set while the combo box is rebuilt so SelectedIndexChanged does not reopen the keyboard
        /// mid-refresh.
        /// </summary>
        bool refreshing;
        /// <summary>
        /// Non-null exactly while the Connect loop runs; it also serves as the running flag.
        /// </summary>
        CancellationTokenSource? connection;
        /// <summary>
        /// Assigned only after playback has started, so Poll and OnMidi see a session only once
        /// audio is live.
        /// </summary>
        QuestLink? active;
        /// <summary>
        /// ID of the device the player was opened on, compared against the current default in Poll.
        /// </summary>
        string? endpoint;

        internal CompanionWindow()
        {
            Text="Jam Piano · Windows headphones";
            Font=new("Segoe UI",10);
            AutoScaleMode=AutoScaleMode.Dpi;
            FormBorderStyle=FormBorderStyle.FixedDialog;
            MaximizeBox=false;
            StartPosition=FormStartPosition.CenterScreen;
            AutoSize=true;
            AutoSizeMode=AutoSizeMode.GrowAndShrink;

            var layout=new TableLayoutPanel{AutoSize=true,Padding=new(18),ColumnCount=2};
            Controls.Add(layout);
            Add(new Label{AutoSize=true,MaximumSize=new(425,0),
                Text="Plug your MIDI keyboard into this PC and select your headphones in Windows Sound settings. On Quest, choose Settings → Piano connection → Keyboard on computer."});
            Row("Quest Wi-Fi address",host);
            Row("Pairing code",pin);
            Row("MIDI keyboard",devices);
            Add(input);
            var actions=new FlowLayoutPanel{AutoSize=true};actions.Controls.AddRange([connect,disconnect]);Add(actions);
            status.MaximumSize=new(425,0);Add(status);

            AcceptButton=connect;
            connect.Click+=async(_,_)=>await Connect();
            disconnect.Click+=(_,_)=>connection?.Cancel();
            // With the refreshing guard, a list rebuild reopens the keyboard once, from Poll,
            // rather than on every index change.
            devices.SelectedIndexChanged+=(_,_)=>{if(!refreshing)OpenKeyboard();};
            poll.Tick+=(_,_)=>Poll();
            // The first Poll runs on Shown so the list fills before the first tick.
            Shown+=(_,_)=>{Poll();poll.Start();};

            void Add(Control c){int r=layout.RowCount++;layout.Controls.Add(c,0,r);layout.SetColumnSpan(c,2);}

            void Row(string label,Control c)
            {
                int r=layout.RowCount++;layout.Controls.Add(new Label{Text=label,AutoSize=true,Anchor=AnchorStyles.Left},0,r);
                c.Width=290;layout.Controls.Add(c,1,r);
            }
        }

        void Poll()
        {
            try
            {
                // Devices are compared by product-name sequence, so a change that keeps the same
                // names in the same order is not noticed.
                var current=Enumerable.Range(0,MidiIn.NumberOfDevices).Select(i=>MidiIn.DeviceInfo(i).ProductName).ToArray();
                if(!current.SequenceEqual(names))
                {
                    // The previous selection is kept by name; if it vanished, IndexOf gives -1 and
                    // Math.Max selects index 0. The catch below clears refreshing so a failed
                    // refresh does not block later selection changes.
                    var selected=devices.SelectedItem as string;refreshing=true;names=current;devices.Items.Clear();devices.Items.AddRange(names);
                    if(names.Length>0)devices.SelectedIndex=Math.Max(0,Array.IndexOf(names,selected));
                    refreshing=false;OpenKeyboard();
                }
                else if(keyboard is null)OpenKeyboard();
            }
            catch(Exception e){refreshing=false;input.Text="MIDI unavailable · "+e.Message;}
            if(active is null)return;
            // Sent on every tick while connected; if the outgoing queue is full, Send ends the
            // session.
            active.Send(249,0,0);
            try
            {
                using var device=outputs.GetDefaultAudioEndpoint(DataFlow.Render,Role.Multimedia);
                // A changed default device, or a failed lookup, interrupts the session; the
                // Connect loop then reopens audio on the new default.
                if(device.ID!=endpoint)active.Interrupt();
            }
            catch(Exception){active.Interrupt();}
        }

        void CloseKeyboard()
        {
            // The field is cleared before disposal so OnMidi's sender check rejects callbacks from
            // the closing device.
            var closing=keyboard;keyboard=null;if(closing is null)return;
            // KeyboardChanged(false) resets every channel, so no note stays sounding when the
            // keyboard goes away.
            active?.KeyboardChanged(false);closing.MessageReceived-=OnMidi;closing.Dispose();
        }

        void OpenKeyboard()
        {
            // Closing first keeps at most one MidiIn open.
            CloseKeyboard();
            if(devices.SelectedIndex<0){input.Text="Plug in a USB MIDI keyboard.";return;}
            try
            {
                // SelectedIndex works as a MIDI device number because the list was built from the
                // same enumeration in order.
                keyboard=new(devices.SelectedIndex);keyboard.MessageReceived+=OnMidi;keyboard.Start();
                active?.KeyboardChanged(true);input.Text="Keyboard ready";
            }
            catch(Exception){CloseKeyboard();input.Text="Keyboard unavailable · close other MIDI apps or select another input.";}
        }

        void OnMidi(object? sender,MidiInMessageEventArgs e)
        {
            // Runs on the MIDI driver thread. The BeginInvoke callback runs later on the UI thread
            // and checks that both the device and the session are still current, dropping messages
            // from a closed keyboard or an ended session. InvalidOperationException, raised when
            // the window handle is gone, is ignored.
            var session=Volatile.Read(ref active);if(session is null)return;int message=e.RawMessage;
            try{BeginInvoke(()=>{if(sender==keyboard&&session==active)session.Midi(message);});}catch(InvalidOperationException){}
        }

        async Task Connect()
        {
            // A second click while the loop runs does nothing.
            if(connection is not null)return;
            string address=host.Text.Trim(),code=pin.Text;
            // IPAddress.TryParse also accepts shortened forms such as "10.1", so the four-part
            // split check rejects them; the code must be exactly eight ASCII digits.
            if(!IPAddress.TryParse(address,out var ipAddress)||ipAddress.AddressFamily!=AddressFamily.InterNetwork||
                address.Split('.').Length!=4||code.Length!=8||code.Any(c=>c<'0'||c>'9')){
                status.Text="Enter the Quest Wi-Fi address and eight-digit code shown in Jam.";
                return;
            }
            using var run=new CancellationTokenSource();connection=run;
            connect.Enabled=host.Enabled=pin.Enabled=false;disconnect.Enabled=true;
            try
            {
                // Each pass uses a fresh QuestLink; a failed session is never reused.
                while(!run.IsCancellationRequested)
                {
                    using var session=new QuestLink();
                    try
                    {
                        status.Text="Connecting to Quest…";
                        await session.Connect(ipAddress,code,run.Token);
                        using var device=outputs.GetDefaultAudioEndpoint(DataFlow.Render,Role.Multimedia);
                        // Shared mode with event-driven callbacks and 30 ms latency.
                        using var player=new WasapiOut(device,AudioClientShareMode.Shared,true,30);
                        player.Init(session.Mix.ToWaveProvider());
                        // Only the session that is still active is interrupted, so a player
                        // stopping after its session ended does not affect a newer one.
                        player.PlaybackStopped+=(_,_)=>{if(active==session)session.Interrupt();};
                        player.Play();
                        endpoint=device.ID;active=session;active.KeyboardChanged(keyboard is not null);
                        status.Text="Connected · "+device.FriendlyName;
                        // Pump returns or throws when the socket fails, on Interrupt, or on
                        // cancel.
                        await session.Pump(run.Token);
                    }
                    catch(PairingException e){status.Text=e.Message;break;}
                    catch(Exception e) when(!run.IsCancellationRequested)
                    {status.Text="Reconnecting · check Quest Wi-Fi and Windows audio output. "+e.Message;}
                    finally{active=null;endpoint=null;}
                    // A PairingException breaks out because a wrong code will not succeed on
                    // retry. Other errors wait 2 s and try again. Cancelling during the delay
                    // throws OperationCanceledException, which the outer handler absorbs.
                    await Task.Delay(2000,run.Token);
                }
            }
            catch(OperationCanceledException) when(run.IsCancellationRequested){}
            catch(Exception) when(run.IsCancellationRequested){}
            finally
            {
                connection=null;
                // The loop can finish after the form is closed and disposed, so controls are
                // touched only if it still exists.
                if(!IsDisposed)
                {
                    if(run.IsCancellationRequested)status.Text="Disconnected";
                    connect.Enabled=host.Enabled=pin.Enabled=true;disconnect.Enabled=false;
                }
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The loop is cancelled before the keyboard is closed, and the device enumerator is
            // disposed last.
            poll.Stop();connection?.Cancel();CloseKeyboard();outputs.Dispose();base.OnFormClosing(e);
        }

        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new CompanionWindow());
        }
    }

    /// <summary>
    /// Mixes lesson audio from a ring buffer with up to 48 piano voices into interleaved stereo
    /// floats. Note, Sustain, ResetChannel and PushLesson come from other threads while Read runs
    /// on the audio thread, so every member works under gate.
    /// </summary>
    sealed class PianoMix:ISampleProvider
    {
        /// <summary>
        /// Eleven shared samples, one per octave, with roots 5, 17, … 125, built once on first use.
        /// </summary>
        static readonly Lazy<float[][]> Bank=new(()=>[..Enumerable.Range(0,11).Select(o=>PianoStringSample.Create(o*12+5))]);
        readonly float[][] samples=Bank.Value;
        readonly Voice[] voices=[..Enumerable.Range(0,48).Select(_=>new Voice())];
        readonly bool[] pedal=new bool[16];
        /// <summary>
        /// Per-frame decay for released voices, with a 42 ms time constant; at 48000 Hz it is about
        /// 0.9995.
        /// </summary>
        readonly float release;
        /// <summary>
        /// Ring buffer of lesson samples. Read copies them one for one into the interleaved stereo
        /// output; read is the head index and queued the count.
        /// </summary>
        readonly float[] lesson=new float[8192];
        readonly object gate=new();
        /// <summary>
        /// age increases with each note, so the smallest Age marks the oldest voice.
        /// </summary>
        int read,queued;long age;
        public WaveFormat WaveFormat{get;}

        public PianoMix(int rate)
        {
            WaveFormat=WaveFormat.CreateIeeeFloatWaveFormat(rate,2);release=(float)Math.Exp(-1/(0.042*rate));
        }

        public void PushLesson(byte[] packet)
        {
            lock(gate)
            {
                // When full, the oldest samples are dropped. Example: queued 7800 and a 2048-byte
                // packet (1024 samples) gives drop = 7800+1024-8192 = 632, so read moves ahead
                // 632.
                int length=packet.Length/2,drop=Math.Max(0,queued+length-lesson.Length);
                read=(read+drop)%lesson.Length;queued-=drop;
                // Little-endian 16-bit PCM scaled by 1/32768 into [-1, 1).
                for(int i=0;i<length;i++)lesson[(read+queued+i)%lesson.Length]=BinaryPrimitives.ReadInt16LittleEndian(packet.AsSpan(i*2))/32768f;
                queued+=length;
            }
        }

        public void Note(int channel,int note,int velocity)
        {
            lock(gate)
            {
                // key combines channel and note, so the same note on two channels gets two voices.
                int key=channel*128+note;var voice=Array.Find(voices,v=>v.Gain>0&&v.Key==key);
                // Velocity 0 only unholds the voice; Read then decays it unless the pedal is down.
                if(velocity==0){if(voice is not null)voice.Held=false;return;}
                // The voice already sounding this key is retriggered; otherwise a silent voice is
                // used, or the oldest one is stolen.
                voice??=Array.Find(voices,v=>v.Gain==0)??voices.MinBy(v=>v.Age)!;
                // note%12 sets the pitch against the octave sample, whose root is key 5 of that
                // octave. PianoStringSample.Rate converts the sample's rate to the output rate. At
                // 48000 Hz, note 60 gives 24000·2^(-5/12)/48000 ≈ 0.37 source samples per output
                // frame.
                voice.Key=key;voice.Position=0;voice.Step=PianoStringSample.Rate*Math.Pow(2,(note%12-5)/12d)/WaveFormat.SampleRate;
                // Velocity 127 gives 0.46; velocity 64 gives about 0.46·0.578 ≈ 0.27.
                voice.Gain=0.46f*MathF.Pow(velocity/127f,.8f);voice.Held=true;voice.Age=++age;
            }
        }

        public void Sustain(int channel,bool down){lock(gate)pedal[channel]=down;}

        public void ResetChannel(int channel)
        {
            // Silences the channel at once, with no release tail, and lifts its pedal.
            lock(gate){pedal[channel]=false;foreach(var voice in voices)if(voice.Key/128==channel)voice.Gain=0;}
        }

        public int Read(float[] buffer,int offset,int count)
        {
            lock(gate)
            {
                int lessonTake=Math.Min(queued,count);
                // The copy is split at the ring's end. Example: read 8000, queued 500, count 960
                // gives lessonTake 500 and beforeWrap 192; 308 samples come from the start, 460
                // are zeroed, and read becomes 308.
                int beforeWrap=Math.Min(lessonTake,lesson.Length-read);
                lesson.AsSpan(read,beforeWrap).CopyTo(buffer.AsSpan(offset));
                lesson.AsSpan(0,lessonTake-beforeWrap).CopyTo(buffer.AsSpan(offset+beforeWrap));
                buffer.AsSpan(offset+lessonTake,count-lessonTake).Clear();
                read=(read+lessonTake)%lesson.Length;queued-=lessonTake;
                foreach(var voice in voices)
                {
                    if(voice.Gain==0)continue;
                    // Key%128/12 is the octave, so note 60 plays samples[5], whose root is 65.
                    var source=samples[voice.Key%128/12];
                    // i+1 < offset+count keeps each write to a full left/right pair.
                    for(int i=offset;i+1<offset+count;i+=2)
                    {
                        int index=(int)voice.Position;
                        // A voice ends when its sample runs out or its gain falls below 0.0008.
                        if(index+1>=source.Length||voice.Gain<.0008f){voice.Gain=0;break;}
                        // Linear interpolation between neighbouring source samples at the
                        // fractional position.
                        float sample=(source[index]+(source[index+1]-source[index])*(float)(voice.Position-index))*voice.Gain;
                        buffer[i]+=sample;buffer[i+1]+=sample;voice.Position+=voice.Step;
                        if(!voice.Held&&!pedal[voice.Key/128])voice.Gain*=release;
                    }
                }
                // Summed voices can exceed full scale, so each sample is clamped to [-1, 1].
                for(int i=offset;i<offset+count;i++)buffer[i]=Math.Clamp(buffer[i],-1,1);
            }
            // Always reports a full buffer, so playback never ends; with no lesson audio or voices
            // the output is silence.
            return count;
        }

        sealed class Voice{public int Key;public double Position,Step;public float Gain;public bool Held;public long Age;}
    }
}

/// <summary>
/// Builds one mono piano-like tone, 5 s at 24000 Hz, by adding up to five decaying, slightly
/// stretched harmonics.
/// </summary>
static class PianoStringSample
{
    internal const int Rate=24000;

    internal static float[] Create(int root)
    {
        // Equal temperament from A440 at note 69; root 65 gives 440·2^(-4/12) ≈ 349 Hz.
        double fundamental=440*Math.Pow(2,(root-69)/12d);
        int length=Rate*5;
        float[] result=new float[length];
        double[] harmonicGain={.53,.23,.13,.07,.035};
        for(int harmonic=1;harmonic<=harmonicGain.Length;harmonic++)
        {
            // The square-root factor stretches upper partials slightly (harmonic 5 is sharp by
            // about 0.075%); the result is in radians per sample.
            double angularFrequency=2*Math.PI*fundamental*harmonic*Math.Sqrt(1+.00006*harmonic*harmonic)/Rate;
            // Partials above 0.68π rad/sample, that is 8160 Hz at this rate, are skipped, so high
            // roots get fewer harmonics.
            if(angularFrequency>.68*Math.PI)break;
            // The recurrence s[n+1] = 2cos(w)·s[n] − s[n−1], starting from 0 and sin(w), yields
            // the sine without calling Math.Sin per sample.
            double previous=0,current=Math.Sin(angularFrequency),twoCos=2*Math.Cos(angularFrequency);
            double gain=harmonicGain[harmonic-1];
            // The time constant is 1/(1+0.48h+f/2100) seconds; root 65's fundamental lasts about
            // 0.61 s.
            double decay=Math.Exp(-(1+.48*harmonic+fundamental/2100)/Rate);
            for(int i=0;i<length;i++)
            {
                result[i]+=(float)(gain*previous);
                double next=twoCos*current-previous;previous=current;current=next;gain*=decay;
            }
        }
        // Short fade-in at the start and fade-out at the end.
        for(int i=0;i<120;i++)result[i]*=i/120f;
        // 120 and 240 samples are 5 ms and 10 ms at 24000 Hz.
        for(int i=1;i<=240;i++)result[length-i]*=i/240f;
        return result;
    }
}

namespace JamPiano.Windows
{
    /// <summary>
    /// One TCP session with the headset: a text handshake, 3-byte note messages queued outward, and
    /// fixed 2048-byte lesson packets read inward.
    /// </summary>
    sealed class QuestLink:IDisposable
    {
        readonly TcpClient client=new(){NoDelay=true};
        /// <summary>
        /// Bounded so a stalled socket cannot grow memory; Send ends the session instead of
        /// blocking the UI thread.
        /// </summary>
        readonly Channel<byte[]> outgoing=Channel.CreateBounded<byte[]>(256);
        readonly CancellationTokenSource lifetime=new();
        /// <summary>
        /// Tracks which channel and note pairs have sent a note-on, so one note-off covers notes
        /// merged across channels.
        /// </summary>
        readonly bool[,] held=new bool[16,128];
        /// <summary>
        /// Null until Connect succeeds; Midi, KeyboardChanged and Pump need a completed Connect.
        /// </summary>
        internal PianoMix Mix{get;private set;}=null!;

        internal async Task Connect(IPAddress address,string code,CancellationToken cancel,int port=39474)
        {
            using var timeout=CancellationTokenSource.CreateLinkedTokenSource(cancel);
            // The 6-second limit covers both the TCP connect and the handshake reply.
            timeout.CancelAfter(TimeSpan.FromSeconds(6));
            await client.ConnectAsync(address,port,timeout.Token);
            var stream=client.GetStream();
            await stream.WriteAsync(Encoding.ASCII.GetBytes("JAM2 "+code+"\n"),timeout.Token);
            var line=new StringBuilder();byte[] one=new byte[1];
            // Reading one byte at a time consumes nothing past the newline, leaving the stream
            // aligned on Pump's 2048-byte packets. A '!' means the code was refused.
            while(line.Length<24)
            {
                await stream.ReadExactlyAsync(one,timeout.Token);
                if(one[0]=='!')throw new PairingException("Check the eight-digit pairing code on the Quest.");
                if(one[0]=='\n')break;line.Append((char)one[0]);
            }
            var parts=line.ToString().Split(' ');
            // The reply must be "JAM2 <rate>" with a rate from 8000 to 192000. Twenty-four bytes
            // without a newline leave one[0] ≠ '\n' and are rejected.
            if(one[0]!='\n'||parts.Length!=2||parts[0]!="JAM2"||!int.TryParse(parts[1],out int rate)||rate is<8000 or>192000)
                throw new PairingException("The headset returned an unsupported audio format.");
            Mix=new(rate);
        }

        internal void Send(byte status,int a=0,int b=0)
        {
            if(!outgoing.Writer.TryWrite([status,(byte)a,(byte)b]))Interrupt();
        }

        internal void Midi(int message)
        {
            // RawMessage holds status in the low byte and the two data bytes above it; 0x403C90 is
            // a note-on on channel 0, note 60, velocity 64.
            int type=message&0xF0,channel=message&15,data=(message>>8)&127,velocity=(message>>16)&127;
            if(type==0xB0)
            {
                if(data==64)Mix.Sustain(channel,velocity>=64);
                // Controllers 120 and 123 silence the channel and release its notes.
                if(data==120||data==123)ResetChannel(channel);
                return;
            }
            if(type is not(0x80 or 0x90))return;
            // A note-on with velocity 0 counts as a note-off.
            bool down=type==0x90&&velocity>0;
            Mix.Note(channel,data,down?velocity:0);
            if(down){held[channel,data]=true;Send(0x90,data,velocity);}
            else Release(channel,data);
        }

        void Release(int channel,int note)
        {
            if(!held[channel,note])return;held[channel,note]=false;
            // Example: note 60 held on channels 0 and 1; releasing channel 0 sends nothing, and
            // releasing channel 1 then sends 0x80 60.
            for(int i=0;i<16;i++)if(held[i,note])return;Send(0x80,note);
        }

        void ResetChannel(int channel)
        {
            Mix.ResetChannel(channel);
            for(int note=0;note<128;note++)Release(channel,note);
        }

        internal void KeyboardChanged(bool present)
        {
            // All channels are reset before the headset is told whether a keyboard is present.
            for(int channel=0;channel<16;channel++)ResetChannel(channel);
            Send(254,present?1:0);
        }

        internal async Task Pump(CancellationToken cancel)
        {
            // Ends on caller cancellation or on Interrupt.
            using var stop=CancellationTokenSource.CreateLinkedTokenSource(cancel,lifetime.Token);
            var stream=client.GetStream();
            var writer=Write(stream,stop.Token);var reader=Read(stream,stop.Token);
            // Whichever side ends first cancels the other, and closing the socket ends a read that
            // .NET Framework does not cancel. Awaiting both then rethrows the error so Connect
            // reconnects.
            await Task.WhenAny(writer,reader).ConfigureAwait(false);stop.Cancel();client.Close();
            await Task.WhenAll(writer,reader).ConfigureAwait(false);
        }

        async Task Write(NetworkStream stream,CancellationToken stop)
        {
            // Packets go out in queue order until the token stops the enumeration.
            await foreach(var packet in outgoing.Reader.ReadAllAsync(stop).ConfigureAwait(false))
                await stream.WriteAsync(packet,stop).ConfigureAwait(false);
        }

        async Task Read(NetworkStream stream,CancellationToken stop)
        {
            byte[] packet=new byte[2048];
            while(true)
            {
                // Runs until an exception; ReadExactlyAsync throws if the socket closes
                // mid-packet, and each 2048 bytes carry 1024 samples.
                await stream.ReadExactlyAsync(packet,stop).ConfigureAwait(false);
                Mix.PushLesson(packet);
            }
        }

        /// <summary>
        /// Used by Send overflow, Poll's device check and PlaybackStopped to end Pump.
        /// </summary>
        internal void Interrupt()=>lifetime.Cancel();

        public void Dispose()
        {
            // Completing the writer ends any pending ReadAllAsync.
            outgoing.Writer.TryComplete();client.Dispose();lifetime.Dispose();
        }
    }

    /// <summary>
    /// Kept separate so Connect stops retrying instead of looping.
    /// </summary>
    sealed class PairingException:Exception{internal PairingException(string message):base(message){}}
}
