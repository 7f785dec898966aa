/*
 * Drives PhoneView through the Classroom fixture. Each test builds users, a group session and one
 * view per user in the in-memory state. It then acts by clicking the views' buttons or calling
 * their methods. Finally it asserts on the views' PhoneState, the sessions left in the room, the
 * audio properties the server kept, and the lines the audio output wrote to the captured console.
 * The server raises its events at once on the calling thread, so the outcome of a call, answer or
 * hang-up is checked straight after the click. Only the list update made from another thread and
 * the steps that wait on audio timing poll with Classroom.WaitFor, which pumps the message loop.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

using CMCCommon;
using PhoneControl;
using STM;
using STM.Enums;
using STM.Objects;
using Xunit;

public class PhoneViewTests
{
    /// <summary>
    /// Indices into Classroom.Users and Classroom.Views, which follow the order of the names passed
    /// to each Classroom.
    /// </summary>
    const int Anna = 0, Ben = 1, Carla = 2;

    [Fact]
    public void OpensWithItsImagesAndButtonsSizedToThem()
    {
        using (Form form = new Form())
        {
            PhoneView view = new PhoneView();
            form.Controls.Add(view);
            form.Show();
            // With no connection and no images set, the view is expected to show default images of
            // these sizes and to keep the call button disabled.
            Assert.Equal(new Size(84, 35), Classroom.CallButton(view).Size);
            Assert.Equal(new Size(84, 35), Classroom.DeclineButton(view).Size);
            Assert.All(view.Controls.OfType<PictureBox>(), icon => Assert.Equal(new Size(48, 39), icon.Image.Size));
            Assert.False(Classroom.CallButton(view).Enabled);
        }
    }

    [Fact]
    public void ConnectionLetGoNoLongerRingsOrLists()
    {
        using (Classroom c = new Classroom("Anna", "Ben"))
        {
            // Passing null makes Ben's view let go of its connection. Anna's call then leaves Ben
            // idle, and Dan joining the group afterwards does not reach Ben's list, which keeps
            // only what it listed before.
            c.Views[Ben].SetSTMInterface(null);
            c.Call(Anna, Ben);
            Assert.Equal(PhoneState.Calling, c.Views[Anna].State);
            Assert.Equal(PhoneState.None, c.Views[Ben].State);

            Connection dan = c.Server.Connect(c.Room, "Dan");
            dan.AddUserToSession(c.Room, c.Group, dan.User);
            Assert.Equal(new IUser[] { c.Users[Anna].User }, Classroom.List(c.Views[Ben]).Items.Cast<IUser>());
        }
    }

    [Fact]
    public void ListsTheGroupsLocalUsersButOneself()
    {
        using (Classroom c = new Classroom("Anna", "Ben", "Carla"))
        {
            ListBox list = Classroom.List(c.Views[Anna]);
            // Anna's own view lists the other group members, in the order they joined the group,
            // but not Anna herself.
            Assert.Equal(new IUser[] { c.Users[Ben].User, c.Users[Carla].User }, list.Items.Cast<IUser>());

            Connection dan = c.Server.Connect(c.Room, "Dan");
            Connection rita = c.Server.Connect(c.Room, "Rita", UserType.Remote);
            // The state manager raises its events on its own thread; cross-thread calls are checked, as under a debugger.
            Control.CheckForIllegalCrossThreadCalls = true;
            System.Exception error = null;
            // The server delivers each event on the thread that made the change, so the view's
            // handlers run on this thread. With the check on, any direct control access from them
            // throws InvalidOperationException. That exception propagates out of the server call
            // and is kept in error.
            Thread stm = new Thread(() =>
            {
                try
                {
                    dan.AddUserToSession(c.Room, c.Group, dan.User);
                    rita.AddUserToSession(c.Room, c.Group, rita.User);
                    c.Users[Ben].Leave();
                }
                catch (System.Exception e) { error = e; }
            });
            stm.Start();
            stm.Join();
            // CheckForIllegalCrossThreadCalls is static, so it is turned back off here to leave
            // other tests unaffected.
            Control.CheckForIllegalCrossThreadCalls = false;
            Assert.Null(error);
            IUser[] listed = { c.Users[Carla].User, dan.User };
            // WaitFor pumps messages until the list shows Carla and Dan: Ben left every classroom
            // and Rita is a remote user, so neither may be listed.
            Classroom.WaitFor(() => list.Items.Cast<IUser>().SequenceEqual(listed));
        }
    }

    [Fact]
    public void CallingAnIdleUserMakesItRing()
    {
        using (Classroom c = new Classroom("Anna", "Ben", "Carla"))
        {
            List<string> changes = new List<string>();
            c.Views[Anna].OnCallStateChanged += (state, peer) => changes.Add("Anna " + state + " " + (peer == c.Users[Ben].User));
            c.Views[Ben].OnCallStateChanged += (state, peer) => changes.Add("Ben " + state + " " + (peer == c.Users[Anna].User));
            Button carlasCall = Classroom.CallButton(c.Views[Carla]);
            // Carla's call button is expected to be enabled only once a user is selected in her
            // list.
            Assert.False(carlasCall.Enabled);
            Classroom.List(c.Views[Carla]).SelectedItem = c.Users[Anna].User;
            Assert.True(carlasCall.Enabled);

            c.Call(Anna, Ben);

            // Anna's call reaches Ben's view before Call returns, so both changes are recorded by
            // now, Anna's first, each naming the other as peer.
            Assert.Equal(new[] { "Anna Calling True", "Ben Ringing True" }, changes);
            Assert.Equal(PhoneState.Ringing, c.Views[Ben].State);
            // With no device set, Play writes "audio output default: playing" and the file name.
            // Trim drops the carriage return that splitting WriteLine's output on '\n' leaves at
            // the end of each line.
            Assert.Equal(2, c.Played("default: playing").Count(line => line.Trim().EndsWith("ringing.wav")));
            // While Anna and Ben are in a call attempt, Carla's button stays disabled whichever of
            // them she selects.
            Assert.False(carlasCall.Enabled);
            Classroom.List(c.Views[Carla]).SelectedItem = c.Users[Ben].User;
            Assert.False(carlasCall.Enabled);
        }
    }

    [Fact]
    public void AnsweringSetsUpOneCircuitWithAudio()
    {
        using (Classroom c = new Classroom("Anna", "Ben"))
        {
            // SetUpCall returns the room's only session besides the group and throws unless there
            // is exactly one, so this also checks that answering created a single circuit.
            Session call = c.SetUpCall(Anna, Ben);

            Assert.Equal(PhoneState.InACall, c.Views[Anna].State);
            Assert.Equal(PhoneState.InACall, c.Views[Ben].State);
            Assert.True(call.UserListInterface.Contains(c.Users[Anna].User) && call.UserListInterface.Contains(c.Users[Ben].User));
            // Both arguments are compared as object here, so the kept value must be a boxed int
            // equal to 1, not another numeric type.
            Assert.Equal(1, call.Audio[CMCCommonDefs.CMC_AUDIO_STREAM_CAPTURE_DEVICE]);
            Assert.Equal(2, c.Played("busy.wav").Length);
        }
    }

    [Fact]
    public void AutoAnswerAnswersOnceTheRingingHasPlayed()
    {
        using (Classroom c = new Classroom("Anna", "Ben"))
        {
            c.Views[Ben].AutoAnswer = true;
            c.Call(Anna, Ben);
            // The answer does not come at once: Ben is still ringing when Call returns, and the
            // test then polls for up to ten seconds for both sides to be in the call.
            Assert.Equal(PhoneState.Ringing, c.Views[Ben].State);
            Classroom.WaitFor(() => c.Views[Anna].State == PhoneState.InACall && c.Views[Ben].State == PhoneState.InACall);
        }
    }

    [Fact]
    public void HangingUpEndsTheCallOnBothSides()
    {
        using (Classroom c = new Classroom("Anna", "Ben"))
        {
            c.SetUpCall(Anna, Ben);
            // Ben hangs up an answered call: both sides go idle, the circuit is deleted, and the
            // disconnect sound is played twice.
            Classroom.DeclineButton(c.Views[Ben]).PerformClick();

            Assert.Equal(PhoneState.None, c.Views[Anna].State);
            Assert.Equal(PhoneState.None, c.Views[Ben].State);
            Assert.Equal(new[] { c.Group }, c.Room.Sessions);
            Assert.Equal(2, c.Played("connectiondisconnected.wav").Length);

            c.Call(Anna, Ben);
            // Anna cancels her own call before Ben answers, which must also bring Ben back from
            // ringing to idle.
            Classroom.DeclineButton(c.Views[Anna]).PerformClick();
            Assert.Equal(PhoneState.None, c.Views[Ben].State);
        }
    }

    [Fact]
    public void CallingABusyUserIsDeclinedAtOnce()
    {
        using (Classroom c = new Classroom("Anna", "Ben", "Carla"))
        {
            List<PhoneState> carlas = new List<PhoneState>();
            c.Views[Carla].OnCallStateChanged += (state, peer) => carlas.Add(state);
            Session call = c.SetUpCall(Anna, Ben);

            // Carla calls Anna directly, without the list or the button, while Anna is in a call
            // with Ben. Carla is expected to go to Calling and back to None before Call returns,
            // with the existing call and its circuit untouched.
            c.Views[Carla].Call(c.Users[Anna].User);

            Assert.Equal(new[] { PhoneState.Calling, PhoneState.None }, carlas.ToArray());
            Assert.Equal(PhoneState.InACall, c.Views[Anna].State);
            Assert.Equal(PhoneState.InACall, c.Views[Ben].State);
            Assert.Contains(call, c.Room.Sessions);
        }
    }

    [Fact]
    public void PauseMutesOrDeclinesAndDisableHangsUp()
    {
        using (Classroom c = new Classroom("Anna", "Ben", "Carla"))
        {
            PhoneView anna = c.Views[Anna];
            List<MainState> changes = new List<MainState>();
            anna.OnActivityStateChanged += changes.Add;
            Session call = c.SetUpCall(Anna, Ben);
            // Reads Anna's audio properties in the circuit; the dictionary lookup throws
            // KeyNotFoundException if none were ever set for her.
            PropertyBag annasAudio() { return call.UserAudio[c.Users[Anna].User]; }

            // Pause mutes Anna's microphone and disables her hang-up button. Enable undoes both,
            // and Disable ends the call for Ben and disables both buttons.
            anna.SetCommand(CommandType.Pause);
            Assert.Equal(true, annasAudio()[CMCCommonDefs.CMC_AUDIO_MIC_MUTE]);
            Assert.False(Classroom.DeclineButton(anna).Enabled);
            anna.SetCommand(CommandType.Enable);
            Assert.Equal(false, annasAudio()[CMCCommonDefs.CMC_AUDIO_MIC_MUTE]);
            Assert.True(Classroom.DeclineButton(anna).Enabled);
            anna.SetCommand(CommandType.Disable);
            Assert.Equal(PhoneState.None, c.Views[Ben].State);
            Assert.False(Classroom.CallButton(anna).Enabled || Classroom.DeclineButton(anna).Enabled);
            // Only the three commands given after subscribing are recorded, so the Enable sent by
            // the Classroom fixture is not in the list.
            Assert.Equal(new[] { MainState.Paused, MainState.Enabled, MainState.Disabled }, changes.ToArray());
            Assert.Equal(MainState.Disabled, anna.ActivityState);

            c.Call(Ben, Carla);
            // Pausing while ringing declines the incoming call, leaving both caller and callee
            // idle.
            c.Views[Carla].SetCommand(CommandType.Pause);
            Assert.Equal(PhoneState.None, c.Views[Ben].State);
            Assert.Equal(PhoneState.None, c.Views[Carla].State);
        }
    }

    [Fact]
    public void APeerWhoLeavesTheClassroomEndsTheCall()
    {
        using (Classroom c = new Classroom("Anna", "Ben"))
        {
            c.SetUpCall(Anna, Ben);
            // Leave removes Ben from the circuit and the room and raises the session and classroom
            // events. Anna's view is expected to end the call and the circuit to be deleted.
            c.Users[Ben].Leave();
            Assert.Equal(PhoneState.None, c.Views[Anna].State);
            Assert.Equal(new[] { c.Group }, c.Room.Sessions);
        }
    }

    [Fact]
    public void RingingRepeatsUntilAnsweredOnTheDeviceSet()
    {
        using (Classroom c = new Classroom("Anna", "Ben"))
        {
            // Only Ben's view is given this device, so every line naming Headset comes from Ben's
            // output.
            c.Views[Ben].SetAudioPlaybackDevice("Headset");
            c.Call(Anna, Ben);
            // At least two plays of the ringing on Headset, all before Ben answers, show that the
            // ringing repeats.
            Classroom.WaitFor(() => c.Played("Headset: playing").Length >= 2);
            Assert.All(c.Played("Headset: playing"), line => Assert.EndsWith("ringing.wav", line.Trim()));

            Classroom.CallButton(c.Views[Ben]).PerformClick();
            // Answering is expected to play busy.wav on the same device.
            Assert.EndsWith("busy.wav", c.Played("Headset: playing").Last().Trim());
            int ringing = c.Played("ringing.wav").Length;
            // The sleep blocks the UI thread while the playback timers keep running; DoEvents then
            // handles any pending messages. After that, no new ringing line may appear on any
            // device.
            Thread.Sleep(1500);
            Application.DoEvents();
            Assert.Equal(ringing, c.Played("ringing.wav").Length);
        }
    }

    [Fact]
    public void TakesTheSizeOfItsImages()
    {
        using (Form form = new Form())
        {
            PhoneView view = new PhoneView();
            form.Controls.Add(view);
            Image button = new Bitmap(100, 40);
            // All four state images are 100 by 40. The call button is expected to take that size
            // and the view to take the background image's size.
            view.SetControlImage(ControlType.ButtonCall, button, button, button, button);
            view.SetBackgroundImage(new Bitmap(420, 260));
            // Show is expected to place the view at the given point.
            view.Show(new Point(7, 9));
            Assert.Equal(new Size(100, 40), Classroom.CallButton(view).Size);
            Assert.Equal(new Size(420, 260), view.Size);
            Assert.Equal(new Point(7, 9), view.Location);
        }
    }
}
