/*
 * Drives CompanionWindow through its controls, found by type and position: a bad address or code
 * must leave the prompt in the status label with only the first button enabled, and the keyboard
 * list, refreshed by calling the private Poll, follows the entries of a temporary JAMPIANO_MIDI
 * folder.
 */
using System.Reflection;
using Xunit;

namespace JamPiano.Windows.Tests
{
    // Opens the window under the display that .ci/run starts.
    public class WindowTests
    {
        /// <summary>
        /// Each control comes before its own descendants, in Controls order, so indices such as
        /// boxes[0] and Find&lt;Label&gt;(window)[4] follow that order.
        /// </summary>
        static T[] Find<T>(Control parent)=>[..parent.Controls.Cast<Control>().SelectMany(c=>Find<Control>(c).Prepend(c)).OfType<T>()];

        [Fact]
        public void ConnectAsksForTheAddressAndCodeWhenEitherIsWrong()
        {
            using var window=new CompanionWindow();window.Show();
            var (boxes,buttons,status)=(Find<TextBox>(window),Find<Button>(window),Find<Label>(window).Last());
            // One case has an address of only three parts, the other a code of seven digits.
            foreach(var (address,code) in new[]{("192.168.1","12345678"),("127.0.0.1","1234567")})
            {
                boxes[0].Text=address;boxes[1].Text=code;status.Text="";buttons[0].PerformClick();
                Assert.Equal("Enter the Quest Wi-Fi address and eight-digit code shown in Jam.",status.Text);
                Assert.True(buttons[0].Enabled&&!buttons[1].Enabled);
            }
        }

        [Fact]
        public void KeyboardListKeepsTheChoiceByNameAndFallsBackToTheFirst()
        {
            var folder=Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),Path.GetRandomFileName())).FullName;
            Environment.SetEnvironmentVariable("JAMPIANO_MIDI",folder);
            void Plug(params string[] names){foreach(var name in names)File.WriteAllBytes(Path.Combine(folder,name),[]);}
            using var window=new CompanionWindow();var poll=typeof(CompanionWindow).GetMethod("Poll",BindingFlags.NonPublic|BindingFlags.Instance)!;
            var (devices,input)=(Find<ComboBox>(window)[0],Find<Label>(window)[4]);
            Plug("B","C");poll.Invoke(window,null);
            Assert.Equal(["B","C"],devices.Items.Cast<string>());Assert.Equal("B",devices.SelectedItem);Assert.Equal("Keyboard ready",input.Text);
            // Plugging A sorts it ahead of C, so index 1 would now be B; the selection stays on C
            // by name.
            devices.SelectedIndex=1;Plug("A");poll.Invoke(window,null);Assert.Equal("C",devices.SelectedItem);
            // With C gone the selection falls back to the first entry, A.
            File.Delete(Path.Combine(folder,"C"));poll.Invoke(window,null);Assert.Equal("A",devices.SelectedItem);
            Directory.Delete(folder,true);poll.Invoke(window,null);Assert.Equal("Plug in a USB MIDI keyboard.",input.Text);
        }
    }
}
