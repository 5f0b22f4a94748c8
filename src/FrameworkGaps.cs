using System.Runtime.InteropServices;

namespace JamPiano.Windows
{
    // What the SDK generates for Windows Forms on .NET 6 and later, written out for net48.
    static class ApplicationConfiguration
    {
        internal static void Initialize(){Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);}
    }

    static class TextBoxPlaceholder
    {
        [DllImport("user32.dll",CharSet=CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr window,int message,IntPtr wParam,string lParam);

        extension(TextBox box)
        {
            // The .NET Framework TextBox has no PlaceholderText. On Windows the text becomes the edit
            // control's cue banner (EM_SETCUEBANNER) once the handle exists. Mono's TextBox has no cue
            // banner, so under Mono it shows nothing.
            internal string PlaceholderText
            {
                set{if(Environment.OSVersion.Platform==PlatformID.Win32NT)box.HandleCreated+=(_,_)=>SendMessage(box.Handle,0x1501,IntPtr.Zero,value);}
            }
        }
    }
}
