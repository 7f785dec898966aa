using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

using STM;
using STM.Objects;
using STM.Enums;
using STM.Events;

using ButtonControl;

namespace PhoneControl
{
    public class PhoneView : UserControl
    {
        public delegate void CallStateChangedHandler( PhoneState state, IUser destination );
        public delegate void ActivityStateChangedHandler( MainState state );

        private MainState m_ActivityState;
        private PhoneState m_CallState;
        private IClassRoom m_ClassRoom;
        private IUser m_Peer;
        private ISession m_CallSession;
        private string m_CallSessionId;
        private string m_AppPath = string.Empty;
        private string m_PlaybackDevice = null;
        private Icon m_RingingIcon;
        private Icon m_InACallIcon;

        private CTesterInterface m_Tester;
        private ExternalOutputControl m_Output;
        private bool m_RepeatRinging;
        private string m_RingingFile;
        private bool m_AutoAnswer;
        private bool m_AnswerPending;

        private IStateManager m_StateManager;
        private ISession m_Group;

        public PhoneView()
        {
            m_StateManager = null;
            m_Group = null;
            m_ClassRoom = null;
            m_Peer = null;
            m_RepeatRinging = false;
            m_AutoAnswer = false;
            m_AnswerPending = false;

            m_Tester = new CTesterInterface();
            m_Tester.SetDataInterval( 20 );
            m_Output = null;

            // m_PlaybackDevice starts as null, so the equality shortcut cannot skip this first
            // open. This gives m_Output a value before any sound is played.
            SetAudioPlaybackDevice( string.Empty );

            m_AppPath = Assembly.GetExecutingAssembly().Location;
            m_AppPath = Path.GetDirectoryName( m_AppPath );
            // A trailing backslash is trimmed so that appending @"\Resources\..." produces a
            // single separator.
            m_AppPath = m_AppPath.TrimEnd( new char[] { '\\' } );

            // The child controls must exist before SetState and SetActivityState, because both end
            // in UpdateControls. Without a manager, nothing is published here.
            InitializeComponent();
            SetState( PhoneState.None );
            SetActivityState( MainState.Disabled );

            SetControlImage
            (
                ControlType.ButtonCall,
                new Bitmap( LoadResource( "call_btn_normal.png" ) ),
                new Bitmap( LoadResource( "call_btn_highlight.png" ) ),
                new Bitmap( LoadResource( "call_btn_disabled.png" ) ),
                new Bitmap( LoadResource( "call_btn_clicked.png" ) )
            );

            SetControlImage
            (
                ControlType.ButtonDecline,
                new Bitmap( LoadResource( "decline_btn_normal.png" ) ),
                new Bitmap( LoadResource( "decline_btn_highlight.png" ) ),
                new Bitmap( LoadResource( "decline_btn_disabled.png" ) ),
                new Bitmap( LoadResource( "decline_btn_clicked.png" ) )
            );
            m_MuteGrayIcon.Image = new Bitmap( LoadResource( "mute_gray.png" ) );
            m_MuteYellowIcon.Image = new Bitmap( LoadResource( "mute_yellow.png" ) );
            m_CallGreenIcon.Image = new Bitmap( LoadResource( "call_green.png" ) );
            m_CallRedIcon.Image = new Bitmap( LoadResource( "call_red.png" ) );

            int iconx;
            int icony;
            int iconw = m_CallGreenIcon.Width + m_CallRedIcon.Width;
            int iconh = m_CallGreenIcon.Height;
            int iconareawidth = m_DeclineBtn.Right - m_CallBtn.Left;
            int iconareaheight = m_CallBtn.Top - m_UserList.Top;

            // The two icons are centred side by side over the buttons, using integer division. For
            // example, an area from left 155 to right 338 is 183 wide, and two 48-wide icons give
            // x = 155 + (183 - 96) / 2 = 198. A height from 3 to 180 is 177, and 39-high icons
            // give y = 3 + (177 - 39) / 2 = 72.
            iconx = m_CallBtn.Left + ( iconareawidth - iconw ) / 2;
            icony = m_UserList.Top + ( iconareaheight - iconh) / 2;

            Point icongreenpoint = new Point( iconx, icony );
            Point iconredpoint = new Point( iconx + m_CallGreenIcon.Width, icony );

            // Each slot holds two icons at the same point. UpdateControls decides which of the
            // pair is visible.
            m_CallGreenIcon.Location = icongreenpoint;
            m_MuteGrayIcon.Location = icongreenpoint;
            m_CallRedIcon.Location = iconredpoint;
            m_MuteYellowIcon.Location = iconredpoint;
            m_CallGreenIcon.Visible = false;
            m_MuteGrayIcon.Visible = false;
            m_CallRedIcon.Visible = false;
            m_MuteYellowIcon.Visible = false;
        }

        public event CallStateChangedHandler OnCallStateChanged;

        public event ActivityStateChangedHandler OnActivityStateChanged;

        public void SetSTMInterface(IStateManager istm)
        {
            if (istm != null)
            {
                IUser currentuser = null;
                istm.WhoAmI(ref currentuser);

                m_ClassRoom = null;

                for (int i = 0; i < istm.ClassRoomListInterface.Count; i++)
                {
                    IClassRoom classroom = istm.ClassRoomListInterface.GetClassRoomInterface(i);
                    if (classroom.Name.Contains("@")) continue;
                    if (classroom.UserListInterface != null)
                    {
                        if (classroom.UserListInterface.Contains(currentuser))
                        {
                            m_ClassRoom = classroom;
                            break;
                        }
                    }
                }

                // The classroom lookup above runs on every call, even with the same manager, so
                // calling again refreshes m_ClassRoom without subscribing the handlers twice.
                if (m_StateManager == istm) return;
                // Unhooks every handler from the previous manager before hooking the new one, so
                // events from the old manager no longer reach this control.
                if (m_StateManager != null) SetSTMInterface(null);

                istm.CommonOperationsInterface.Events.eventUserObjectReceived += new STMUserObjectReceived(OnUserObjectReceived);
                istm.Events.eventClassRoomUserChanged += new STMClassRoomUserChanged(OnClassRoomUserChanged);
                istm.Events.eventClassRoomSessionChanged += new STMClassRoomSessionChanged(OnClassRoomSessionChanged);
                istm.Events.HookProperty("call_state", new STMUserPropertyChanged(OnUserPropertyChanged));
                // The group handler is hooked only when a group is already set. Otherwise SetGroup
                // hooks it later.
                if (m_Group != null) istm.Events.eventSessionUserChanged += new STMSessionUserChanged(OnSessionUserChanged);
            }
            else if (m_StateManager != null)
            {
                // Removing a freshly created delegate works because delegates compare equal when
                // they have the same target and method.
                m_StateManager.CommonOperationsInterface.Events.eventUserObjectReceived -= new STMUserObjectReceived(OnUserObjectReceived);
                m_StateManager.Events.eventClassRoomUserChanged -= new STMClassRoomUserChanged(OnClassRoomUserChanged);
                m_StateManager.Events.eventClassRoomSessionChanged -= new STMClassRoomSessionChanged(OnClassRoomSessionChanged);
                m_StateManager.Events.UnhookProperty("call_state", new STMUserPropertyChanged(OnUserPropertyChanged));
                if (m_Group != null) m_StateManager.Events.eventSessionUserChanged -= new STMSessionUserChanged(OnSessionUserChanged);
            }

            m_StateManager = istm;
        }
        public void SetAudioPlaybackDevice(string devicename)
        {
            if ((m_PlaybackDevice != null) && (m_PlaybackDevice.Equals(devicename))) return;
            m_PlaybackDevice = devicename;
            if (m_Output != null)
            {
                m_Output.Dispose();
            }
            m_Output = m_Tester.OpenOutput(m_PlaybackDevice, null);
            m_Output.OnPlaybackStopped += new ExternalOutputControl.OnPlaybackStoppedHandler(OnPlaybackStopped);
        }
        private void OnClassRoomSessionChanged(IClassRoom classroom, ISession session, StateOperation operation)
        {
            if (m_StateManager == null) return;

            // m_CallSessionId is null until a session id is created or received, and Equals(null)
            // is false, so session events are ignored while no call is being set up.
            if (!session.SessionId.Equals(m_CallSessionId)) return;

            // A session with our id has appeared. The side in SetupCall created it in Answer, and
            // the side in WaitSetupCall learned the id from OurSessionIs. Both join it, but only
            // the creator starts audio.
            if (operation == StateOperation.PROPERTY_ADDED)
            {
                if ((State == PhoneState.SetupCall) || (State == PhoneState.WaitSetupCall))
                {
                    m_CallSession = session;
                    IUser user = null;
                    m_StateManager.WhoAmI(ref user);
                    m_StateManager.CommonOperationsInterface.AddUserToSession(m_ClassRoom, m_CallSession, user);

                    PublishCallSessionId(m_CallSessionId);
                    if (State == PhoneState.SetupCall)
                    {
                        PropertyBag eps = new PropertyBag();
                        eps.SetProperty(CMCCommon.CMCCommonDefs.CMC_AUDIO_STREAM_CAPTURE_DEVICE, 1);
                        eps.SetProperty(CMCCommon.CMCCommonDefs.CMC_AUDIO_STREAM_LOOPBACK, 0);
                        m_StateManager.AudioOperationsInterface.StartAudio(m_ClassRoom, m_CallSession, eps);
                    }
                    SetState(PhoneState.InACall);
                    return;
                }
                // A session with our id that appears outside call setup is deleted, unless a call
                // is already running on it.
                if (State != PhoneState.InACall) if (m_StateManager != null) m_StateManager.CommonOperationsInterface.DeleteSession(m_ClassRoom, session);

            }
            else
            {
                // Any other operation except a property change ends the call. m_CallSession is
                // cleared before SetState(None), so SetState does not try to delete the session a
                // second time.
                if ((operation != StateOperation.PROPERTY_CHANGED) && (m_CallSession != null))
                {
                    PublishCallSessionId(null);
                    m_CallSession = null;
                    m_CallSessionId = null;
                    SetState(PhoneState.None);
                }
            }
        }
        private void OnClassRoomUserChanged(IClassRoom classroom, IUser user, StateOperation operation)
        {
            if (m_StateManager == null) return;

            // Classrooms whose name contains "@" are skipped, matching the classroom lookup in
            // SetSTMInterface.
            if (classroom.Name.Contains("@")) return;

            IUser currentuser = null;
            m_StateManager.WhoAmI(ref currentuser);

            // When the local user joins or leaves a classroom, any call in progress is reset.
            if (user.Equals(currentuser))
            {
                if (operation == StateOperation.PROPERTY_ADDED)
                {
                    m_ClassRoom = classroom;
                    SetState(PhoneState.None);
                    m_Peer = null;
                }
                if (operation == StateOperation.PROPERTY_REMOVED)
                {
                    m_ClassRoom = null;
                    SetState(PhoneState.None);
                    m_Peer = null;
                }
            }
            // The call ends when the peer leaves the classroom.
            if ((m_Peer != null) && (user.Equals(m_Peer)) && (operation == StateOperation.PROPERTY_REMOVED))
            {
                SetState(PhoneState.None);
                m_Peer = null;
            }
        }
        private void OnUserPropertyChanged(IClassRoom classroom, IUser user, string property, IStateList value, StateOperation operation)
        {
            // Manager events can arrive off the UI thread, so the handler re-posts itself before
            // touching the list.
            if (m_UserList.InvokeRequired)
            {
                m_UserList.BeginInvoke(new STMUserPropertyChanged(OnUserPropertyChanged), classroom, user, property, value, operation);
                return;
            }
            m_UserList.Refresh();
            UpdateControls();
        }
        private void SendCommand(IUser user, IClassRoom classroom, PhoneCommandObject po)
        {
            m_StateManager.CommonOperationsInterface.SendObject(classroom, user, po);
        }
        public void SetCommand(CommandType cmd)
        {
            switch (cmd)
            {
                case CommandType.Enable:
                    SetActivityState(MainState.Enabled);
                    break;
                case CommandType.Disable:
                    SetActivityState(MainState.Disabled);
                    break;
                case CommandType.Pause:
                    SetActivityState(MainState.Paused);
                    break;
            }
        }
        public void SetControlIcon(ControlType control, Icon icon)
        {
            switch (control)
            {
                case ControlType.RingingIcon:
                    m_RingingIcon = icon;
                    break;
                case ControlType.InACallIcon:
                    m_InACallIcon = icon;
                    break;
            }
        }
        /// <summary>
        /// Images are stored in the order normal, highlight, disabled, clicked, and the button is
        /// resized to the normal image. Other control types are ignored.
        /// </summary>
        public void SetControlImage(ControlType control, Image normal, Image highlight, Image disabled, Image clicked)
        {
            ButtonControl.Button button;
            switch (control)
            {
                case ControlType.ButtonCall:
                    button = m_CallBtn;
                    break;
                case ControlType.ButtonDecline:
                    button = m_DeclineBtn;
                    break;
                default:
                    button = null;
                    break;
            }

            if (button != null)
            {
                button.SetImages(new Image[] { normal, highlight, disabled, clicked });
                button.Size = new Size(normal.Width, normal.Height);
                button.SetProperty(ButtonProperty.PreSized, true);
            }
        }
        public void Show(Point point)
        {
            this.Location = point;
            Show();
        }
        /// <summary>
        /// A null image is ignored. Otherwise the control takes the image's size.
        /// </summary>
        public void SetBackgroundImage(Image image)
        {
            if (image == null) return;
            BackgroundImage = image;
            Size = new Size(image.Width, image.Height);
        }
        /// <summary>
        /// Precondition: SetSTMInterface must have supplied a manager before a group is set or
        /// replaced, because both the unhook and the hook go through m_StateManager. Passing null
        /// clears the user list.
        /// </summary>
        public void SetGroup(ISession grp)
        {
            if ((grp != null) && (grp.Equals(m_Group))) return;
            if (m_Group != null) m_StateManager.Events.eventSessionUserChanged -= new STMSessionUserChanged(OnSessionUserChanged);
            m_Group = grp;
            if (m_Group != null) m_StateManager.Events.eventSessionUserChanged += new STMSessionUserChanged(OnSessionUserChanged);
            FillUserList(m_Group);
        }
        private void OnSessionUserChanged(IClassRoom cls, ISession session, IUser user, StateOperation operation)
        {
            if (m_UserList.InvokeRequired)
            {
                m_UserList.BeginInvoke(new STMSessionUserChanged(OnSessionUserChanged), cls, session, user, operation);
                return;
            }
            if (session.Equals(m_Group))
            {
                if (operation == StateOperation.PROPERTY_ADDED) AddUser(user);
                if (operation == StateOperation.PROPERTY_REMOVED)
                {
                    RemoveUser(user);
                    return;
                }
            }
            else
            {
                // A peer who leaves the call session ends the call. Other sessions only update the
                // group list.
                if ((m_CallSession != null) && (session.Equals(m_CallSession)) && (operation == StateOperation.PROPERTY_REMOVED) && (m_Peer != null) && (user.Equals(m_Peer)))
                {
                    SetState(PhoneState.None);
                }
            }
        }
        private void FillUserList(ISession session)
        {
            m_UserList.Items.Clear();
            if (session == null) return;
            for (int i = 0; i < session.UserListInterface.Count; i++)
            {
                AddUser(session.UserListInterface.GetUserInterface(i));
            }
        }
        private void AddUser(IUser user)
        {
            if (user == null) return;

            IUser currentuser = null;
            m_StateManager.WhoAmI(ref currentuser);
            // Only local-type users other than the current user are listed.
            if ((user.Equals(currentuser)) || (user.Type != UserType.Local)) return;

            m_UserList.Items.Add(user);
        }
        private void RemoveUser(IUser user)
        {
            if (user == null) return;

            m_UserList.Items.Remove(user);
        }
        private string GetUserName(IUser user)
        {
            return (string)((IStateListOwner)user).StateListInterface.GetProperty("user_name");
        }
        private PhoneState GetCallState(IUser user)
        {
            // A user with no published call_state counts as idle. The stored value is the int
            // written by PublishCallState.
            object phone_state = ((IStateListOwner)user).StateListInterface.GetProperty("call_state");
            if (phone_state == null) return PhoneState.None;
            return (PhoneState)phone_state;
        }
        private void PublishCallState(PhoneState state)
        {
            if (m_StateManager == null) return;
            IUser currentUser = null;

            m_StateManager.WhoAmI(ref currentUser);
            PropertyBag pb = new PropertyBag();

            pb.Add("call_state", (int)state);
            pb.VisibleToAll = true;
            m_StateManager.CommonOperationsInterface.SetState(m_ClassRoom, currentUser, pb);
        }
        private void PublishCallSessionId(string sessionid)
        {
            if (m_StateManager == null) return;
            IUser currentuser = null;
            m_StateManager.WhoAmI(ref currentuser);
            PropertyBag pb = new PropertyBag();
            pb.Add("callsessionid", sessionid);
            pb.VisibleToAll = true;
            // Passing null removes the callsessionid entry instead of setting it. The bag still
            // names the key to remove.
            if (sessionid != null)
            {
                m_StateManager.CommonOperationsInterface.SetState(m_ClassRoom, currentuser, pb);
            }
            else
            {
                m_StateManager.CommonOperationsInterface.RemoveState(m_ClassRoom, currentuser, pb);
            }
        }
        private void OnUserListDrawItem(object sender, DrawItemEventArgs e)
        {
            try
            {

                // An index of -1 is passed when the list has no items to draw.
                if ((e.Index < 0) || (m_UserList.Items.Count == 0)) return;

                e.DrawBackground();

                Color bkg;
                bool ispeer;
                Icon icon;
                IUser user;
                StringFormat format = new StringFormat();
                format.Alignment = StringAlignment.Center;
                user = (IUser)((ListBox)sender).Items[e.Index];

                FontStyle style;
                string name = GetUserName(user);
                PhoneState state = GetCallState(user);

                ispeer = false;
                bkg = Color.White;
                style = FontStyle.Regular;

                if (user.Equals(m_Peer))
                {
                    ispeer = true;
                    style = FontStyle.Bold;
                }

                icon = null;

                switch (state)
                {
                    case PhoneState.Calling:
                    case PhoneState.Ringing:
                        if (ispeer)
                            bkg = Color.Yellow;
                        icon = m_RingingIcon;
                        break;
                    case PhoneState.InACall:
                        if (ispeer)
                            bkg = Color.Yellow;
                        icon = m_InACallIcon;
                        break;
                    case PhoneState.SetupCall:
                    case PhoneState.WaitSetupCall:
                        if (ispeer)
                            bkg = Color.Lime;
                        icon = m_RingingIcon;
                        break;
                    default:
                        break;
                }

                // A selected non-peer row uses a fixed blue. A selected peer row is darkened by 45
                // per channel, clamped at 0. For example, Yellow (255,255,0) becomes (210,210,0),
                // Lime (0,255,0) becomes (0,210,0), and White becomes (210,210,210).
                if (m_UserList.SelectedIndex == e.Index)
                {
                    if (!ispeer)
                        bkg = Color.FromArgb(92, 153, 213);
                    else
                        bkg = Color.FromArgb(Math.Max(0, bkg.R - 45), Math.Max(0, bkg.G - 45), Math.Max(0, bkg.B - 45));
                }

                using (SolidBrush brush = new SolidBrush(bkg)) e.Graphics.FillRectangle(brush, e.Bounds);
                using (Font font = new Font("Tahoma", 9, style)) e.Graphics.DrawString(name, font, Brushes.Black, e.Bounds, format);
                format.Dispose();

                if (icon != null) e.Graphics.DrawIcon(icon, e.Bounds.X, e.Bounds.Y);

            }
            catch (Exception) { }
        }
        private void OnUserListSelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                UpdateControls();
                ((ListBox)sender).Refresh();
            }
            catch (Exception) { }
        }
        private void OnCallButton(Object sender, MyEventArgs e)
        {
            if (e.Event == EventTypeButton.Click)
            {

                // After Call the state is Calling, so the Ringing check below cannot fire on the
                // same click.
                if (State == PhoneState.None)
                {
                    int index = m_UserList.SelectedIndex;
                    if (index < 0) return;

                    IUser user = (IUser)m_UserList.Items[index];
                    Call(user);
                }

                if (State == PhoneState.Ringing)
                {
                    Answer();
                }
            }
        }
        private void OnDeclineButton(Object sender, MyEventArgs e)
        {
            if (e.Event == EventTypeButton.Click)
            {
                Decline(m_Peer);
            }
        }

        public void Call(IUser user)
        {
            // Only an idle phone can start a call. The peer is set before SetState so the raised
            // event carries it.
            if (State != PhoneState.None) return;
            m_Peer = user;
            SetState(PhoneState.Calling);
            SendCommand(user, m_ClassRoom, new PhoneCommandObject(PhoneCommand.CallMe, string.Empty));
        }
        private void Answer()
        {
            if (m_StateManager == null) return;
            if (m_Peer == null) return;
            if (State != PhoneState.Ringing) return;
            SetState(PhoneState.SetupCall);
            IUser user = null;
            m_StateManager.WhoAmI(ref user);
            Random r = new Random((int)DateTime.Now.Ticks);
            // The session id is the local user's hash code followed by a random number, e.g.
            // "12345" and "678" give "12345678". The id is sent to the peer before the session is
            // created, so the peer's m_CallSessionId is already set when the new session shows up.
            m_CallSessionId = user.GetHashCode().ToString() + r.Next().ToString();
            SendCommand(m_Peer, m_ClassRoom, new PhoneCommandObject(PhoneCommand.OurSessionIs, m_CallSessionId));
            m_StateManager.CommonOperationsInterface.CreateSession(m_ClassRoom, m_CallSessionId, SessionType.Circuit);

        }

        public void Decline(IUser user)
        {
            if (m_StateManager == null) return;
            if (user == null) return;
            if (State == PhoneState.None) return;
            // SetState runs before m_Peer is cleared, so OnCallStateChanged still receives the
            // peer that is being dropped. The same order is used wherever a call ends.
            SetState(PhoneState.None);
            m_Peer = null;
            SendCommand(user, m_ClassRoom, new PhoneCommandObject(PhoneCommand.Decline, string.Empty));
        }
        private void OnUserObjectReceived(IUser sender, IClassRoom classroom, object o)
        {
            PhoneCommandObject po = o as PhoneCommandObject;
            if (po == null) return;

            IUser user = null;
            m_StateManager.WhoAmI(ref user);
            // Objects sent by the local user are ignored.
            if (sender.Equals(user)) return;

            switch (po.command)
            {
                case PhoneCommand.CallMe:
                    // A call that arrives while any call state is active is declined at once, and
                    // the current peer is left unchanged.
                    if (State != PhoneState.None)
                    {
                        SendCommand(sender, classroom, new PhoneCommandObject(PhoneCommand.Decline, string.Empty));
                        break;
                    }
                    m_Peer = sender;
                    SetState(PhoneState.Ringing);
                    break;
                case PhoneCommand.CallingYou:
                    m_Peer = sender;
                    SetState(PhoneState.InACall);
                    break;
                case PhoneCommand.OurSessionIs:
                    m_Peer = sender;
                    m_CallSessionId = po.arg;
                    SetState(PhoneState.WaitSetupCall);
                    break;
                case PhoneCommand.Decline:
                    // A decline is acted on only when it comes from the current peer. A stale
                    // decline from anyone else is dropped.
                    if (sender.Equals(m_Peer))
                    {
                        SetState(PhoneState.None);
                        m_Peer = null;
                    }
                    break;
            }
        }
        private void SetAudioProperty(string propname, object val)
        {
            if (m_CallSession == null) return;
            IUser user = null;
            m_StateManager.WhoAmI(ref user);
            PropertyBag pb = new PropertyBag();
            pb.SetProperty(propname, val);
            m_StateManager.AudioOperationsInterface.SetProperties(m_ClassRoom, user, m_CallSession, pb);
        }
        public bool AutoAnswer
        {
            get { return m_AutoAnswer; }
            set { m_AutoAnswer = value; }
        }
        private void OnEnabled()
        {
            switch (State)
            {
                default:
                    break;
                case PhoneState.InACall:
                    SetAudioProperty(CMCCommon.CMCCommonDefs.CMC_AUDIO_MIC_MUTE, false);
                    break;
                case PhoneState.Calling:
                    break;
                case PhoneState.Ringing:
                    break;
                case PhoneState.SetupCall:
                    break;
                case PhoneState.WaitSetupCall:
                    break;
                case PhoneState.None:
                    break;
            }
        }
        private void OnDisabled()
        {
            // Any active call or pending call is declined. The state is then forced to None and
            // the peer cleared, which also covers the case where Decline returned early.
            switch (State)
            {
                case PhoneState.None:
                    break;
                default:
                    Decline(m_Peer);
                    break;
            }
            SetState(PhoneState.None);
            m_Peer = null;
        }
        private void OnPaused()
        {
            // Pausing mutes the microphone during a call and declines anything not yet connected.
            // Enabling again unmutes.
            switch (State)
            {
                default:
                    break;
                case PhoneState.InACall:
                    SetAudioProperty( CMCCommon.CMCCommonDefs.CMC_AUDIO_MIC_MUTE, true );
                    break;
                case PhoneState.Calling:
                case PhoneState.Ringing:
                case PhoneState.SetupCall:
                case PhoneState.WaitSetupCall:
                    Decline( m_Peer );
                    break;
                case PhoneState.None:
                    break;
            }
        }
        private void SetActivityState(MainState nextstate)
        {
            MainState laststate = m_ActivityState;
            m_ActivityState = nextstate;

            // The entry actions for the new activity state always run, even when the state is
            // unchanged. Only the event depends on a change.
            bool raise = (laststate != m_ActivityState);

            switch (m_ActivityState)
            {
                case MainState.Enabled:
                    OnEnabled();
                    break;
                case MainState.Disabled:
                    OnDisabled();
                    break;
                case MainState.Paused:
                    OnPaused();
                    break;
            }

            if (raise && (OnActivityStateChanged != null)) OnActivityStateChanged(m_ActivityState);

            UpdateControls();
        }
        public MainState ActivityState
        {
            get
            {
                return m_ActivityState;
            }
        }
        private void SetState(PhoneState newstate)
        {
            PhoneState laststate = m_CallState;
            m_CallState = newstate;

            bool raise = (laststate != m_CallState);

            // Sounds follow the new state. The busy sound plays only on entering InACall. Leaving
            // to None stops sound, plays the disconnect sound and deletes any open call session.
            // Repeating None does nothing.
            switch (m_CallState)
            {
                case PhoneState.Calling:
                    PlayRinging();
                    break;
                case PhoneState.Ringing:
                    PlayRinging();
                    break;
                case PhoneState.SetupCall:
                    StopSound();
                    break;
                case PhoneState.WaitSetupCall:
                    StopSound();
                    break;
                case PhoneState.InACall:
                    StopSound();
                    if (raise) PlayBusy();
                    break;
                case PhoneState.None:
                    if (raise)
                    {
                        StopSound();
                        PlayDisconnected();
                        if (m_CallSession != null)
                        {
                            if (m_StateManager != null) m_StateManager.CommonOperationsInterface.DeleteSession(m_ClassRoom, m_CallSession);
                        }
                    }
                    break;
            }

            // The call state is published to everyone and the event is raised only when the state
            // actually changes.
            if (raise)
            {
                PublishCallState(m_CallState);
                if (OnCallStateChanged != null) OnCallStateChanged(m_CallState, m_Peer);
            }

            UpdateControls();
        }
        public PhoneState State
        {
            get
            {
                return m_CallState;
            }
        }
        /// <summary>
        /// The method reposts itself to the UI thread, so state changes coming from manager events
        /// can call it from any thread.
        /// </summary>
        private void UpdateControls()
        {
            if ( InvokeRequired )
            {
                BeginInvoke( new Action( UpdateControls ) );
                return;
            }

            switch (ActivityState)
            {
                case MainState.Enabled:
                    // The call button serves two purposes. It answers while ringing, and it dials
                    // when idle with a selected user whose published state is None.
                    if ((State == PhoneState.Ringing) ||
                        ((State == PhoneState.None) && (m_UserList.SelectedIndex != -1) && (GetCallState((IUser)m_UserList.SelectedItem) == PhoneState.None)))
                    {
                        m_CallBtn.Enabled = true;
                    }
                    else
                    {
                        m_CallBtn.Enabled = false;
                    }

                    if (State != PhoneState.None)
                    {
                        m_DeclineBtn.Enabled = true;
                    }
                    else
                    {
                        m_DeclineBtn.Enabled = false;
                    }
                    break;
                case MainState.Disabled:
                case MainState.Paused:
                    m_CallBtn.Enabled = false;
                    m_DeclineBtn.Enabled = false;
                    break;
            }

            bool show = false;
            bool mutegray = false;
            bool muteyellow = false;
            bool green = false;
            bool red = false;
            // The green and gray icons share one slot, and the red and yellow icons share the
            // other. In SetupCall and WaitSetupCall, show stays false and the icons keep their
            // previous visibility.
            switch (State)
            {
                case PhoneState.InACall:
                    mutegray = true;
                    muteyellow = true;
                    show = true;
                    break;
                case PhoneState.Ringing:
                    green = true;
                    muteyellow = true;
                    show = true;
                    break;
                case PhoneState.Calling:
                    mutegray = true;
                    red = true;
                    show = true;
                    break;
                case PhoneState.None:
                    show = true;
                    break;
            }
            if (show)
            {
                m_MuteGrayIcon.Visible = mutegray;
                m_MuteYellowIcon.Visible = muteyellow;
                m_CallGreenIcon.Visible = green;
                m_CallRedIcon.Visible = red;
            }
        }
        private void OnPlaybackStopped()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(OnPlaybackStopped));
                return;
            }
            if (m_Output == null) return;
            // With AutoAnswer, the first ring is played once and answering happens when it stops.
            // Answer only acts in Ringing, so on the calling side this does nothing.
            if (m_AnswerPending)
            {
                m_AnswerPending = false;
                Answer();
            }

            // The ringing loops by reopening the file each time playback stops, until StopSound or
            // another sound clears m_RepeatRinging.
            if (m_RepeatRinging)
            {
                m_Output.Open(m_RingingFile);
                m_Output.Play();
                return;
            }
        }
        private void StopSound()
        {
            if (m_Output == null) return;
            // Both flags are cleared before pausing, so a later stop notification neither replays
            // the ring nor answers.
            m_RepeatRinging = false;
            m_AnswerPending = false;
            m_Output.Pause();
        }
        private void PlayRinging()
        {
            if (m_Output == null) return;
            m_RingingFile = m_AppPath + @"\Resources\ringing.wav";
            m_Output.Open(m_RingingFile);
            m_Output.Play();
            m_AnswerPending = false;
            // AutoAnswer replaces the loop with one ring followed by an answer, and the two flags
            // are never both set.
            if (m_AutoAnswer)
            {
                m_AnswerPending = true;
                m_RepeatRinging = false;
                return;
            }
            m_RepeatRinging = true;
        }
        private void PlayBusy()
        {
            if (m_Output == null) return;
            m_Output.Open(m_AppPath + @"\Resources\busy.wav");
            m_Output.Play();
            m_RepeatRinging = false;
        }
        private void PlayDisconnected()
        {
            if (m_Output == null) return;
            m_Output.Open(m_AppPath + @"\Resources\connectiondisconnected.wav");
            m_Output.Play();
            m_RepeatRinging = false;
        }
        /// <summary>
        /// Returns the first manifest resource whose name ends with the given suffix, or null if
        /// none matches.
        /// </summary>
        private Stream LoadResource(string find)
        {
            string[] names = Assembly.GetExecutingAssembly().GetManifestResourceNames();
            for (int i = 0; i < names.Length; i++)
            {
                if (names[i].EndsWith(find))
                {
                    return Assembly.GetExecutingAssembly().GetManifestResourceStream(names[i]);
                }
            }
            return null;
        }
        protected override void Dispose( bool disposing )
        {
            if ( disposing )
            {
                if ( components != null ) components.Dispose();
            }
            // The output is disposed on both the dispose and finalize paths, and then cleared so
            // later sound calls return early.
            if ( m_Output != null ) m_Output.Dispose();
            m_Output = null;
            base.Dispose( disposing );
        }
        private void InitializeComponent()
        {
            m_UserList = new System.Windows.Forms.ListBox();
            m_CallBtn = new ButtonControl.Button();
            m_DeclineBtn = new ButtonControl.Button();
            m_CallGreenIcon = new System.Windows.Forms.PictureBox();
            m_CallRedIcon = new System.Windows.Forms.PictureBox();
            m_MuteGrayIcon = new System.Windows.Forms.PictureBox();
            m_MuteYellowIcon = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(m_CallGreenIcon)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(m_CallRedIcon)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(m_MuteGrayIcon)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(m_MuteYellowIcon)).BeginInit();
            this.SuspendLayout();
            // 
            // userListControl
            // 
            m_UserList.DrawMode = System.Windows.Forms.DrawMode.OwnerDrawFixed;
            m_UserList.FormattingEnabled = true;
            m_UserList.ItemHeight = 16;
            m_UserList.Location = new System.Drawing.Point(3, 3);
            m_UserList.Name = "userListControl";
            m_UserList.Size = new System.Drawing.Size(136, 212);
            m_UserList.TabIndex = 0;
            m_UserList.DrawItem += new System.Windows.Forms.DrawItemEventHandler(OnUserListDrawItem);
            m_UserList.SelectedIndexChanged += new System.EventHandler(OnUserListSelectedIndexChanged);
            // 
            // callBtn
            // 
            m_CallBtn.BackColor = System.Drawing.SystemColors.ActiveCaption;
            m_CallBtn.ButtonImage = null;
            m_CallBtn.ButtonText = "";
            m_CallBtn.ColorizeWith = System.Drawing.Color.Empty;
            m_CallBtn.Location = new System.Drawing.Point(155, 180);
            m_CallBtn.Name = "callBtn";
            m_CallBtn.Size = new System.Drawing.Size(84, 35);
            m_CallBtn.Enabled = true;
            m_CallBtn.TabIndex = 1;
            m_CallBtn.Tooltip = "";
            m_CallBtn.Visible = true;
            m_CallBtn.EventButton += new ButtonControl.MyEventHandler( OnCallButton);
            // 
            // declineBtn
            // 
            m_DeclineBtn.BackColor = System.Drawing.Color.FromArgb(( (int)( ( (byte)( 192 ) ) ) ), ( (int)( ( (byte)( 0 ) ) ) ), ( (int)( ( (byte)( 0 ) ) ) ));
            m_DeclineBtn.ButtonImage = null;
            m_DeclineBtn.ButtonText = "";
            m_DeclineBtn.ColorizeWith = System.Drawing.Color.Empty;
            m_DeclineBtn.Location = new System.Drawing.Point(254, 180);
            m_DeclineBtn.Name = "declineBtn";
            m_DeclineBtn.Size = new System.Drawing.Size(84, 35);
            m_DeclineBtn.Enabled = true;
            m_DeclineBtn.TabIndex = 2;
            m_DeclineBtn.Tooltip = "";
            m_DeclineBtn.Visible = true;
            m_DeclineBtn.EventButton += new ButtonControl.MyEventHandler( OnDeclineButton);
            // 
            // m_Icon1
            // 
            m_CallGreenIcon.BackColor = System.Drawing.SystemColors.ButtonShadow;
            m_CallGreenIcon.Location = new System.Drawing.Point(155, 3);
            m_CallGreenIcon.Name = "m_Icon1";
            m_CallGreenIcon.Size = new System.Drawing.Size(48, 39);
            m_CallGreenIcon.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            m_CallGreenIcon.TabIndex = 3;
            m_CallGreenIcon.TabStop = false;
            // 
            // m_Icon3
            // 
            m_CallRedIcon.BackColor = System.Drawing.SystemColors.ButtonShadow;
            m_CallRedIcon.Location = new System.Drawing.Point(209, 3);
            m_CallRedIcon.Name = "m_Icon3";
            m_CallRedIcon.Size = new System.Drawing.Size(48, 39);
            m_CallRedIcon.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            m_CallRedIcon.TabIndex = 4;
            m_CallRedIcon.TabStop = false;
            // 
            // m_Icon2
            // 
            m_MuteGrayIcon.BackColor = System.Drawing.SystemColors.ButtonShadow;
            m_MuteGrayIcon.Location = new System.Drawing.Point(155, 48);
            m_MuteGrayIcon.Name = "m_Icon2";
            m_MuteGrayIcon.Size = new System.Drawing.Size(48, 39);
            m_MuteGrayIcon.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            m_MuteGrayIcon.TabIndex = 5;
            m_MuteGrayIcon.TabStop = false;
            // 
            // m_Icon4
            // 
            m_MuteYellowIcon.BackColor = System.Drawing.SystemColors.ButtonShadow;
            m_MuteYellowIcon.Location = new System.Drawing.Point(209, 48);
            m_MuteYellowIcon.Name = "m_Icon4";
            m_MuteYellowIcon.Size = new System.Drawing.Size(48, 39);
            m_MuteYellowIcon.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            m_MuteYellowIcon.TabIndex = 6;
            m_MuteYellowIcon.TabStop = false;
            // 
            // PhoneControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.Controls.Add(m_MuteYellowIcon);
            this.Controls.Add(m_MuteGrayIcon);
            this.Controls.Add(m_CallRedIcon);
            this.Controls.Add(m_CallGreenIcon);
            this.Controls.Add(m_DeclineBtn);
            this.Controls.Add(m_CallBtn);
            this.Controls.Add(m_UserList);
            this.Name = "PhoneControl";
            this.Size = new System.Drawing.Size(359, 220);
            ((System.ComponentModel.ISupportInitialize)(m_CallGreenIcon)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(m_CallRedIcon)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(m_MuteGrayIcon)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(m_MuteYellowIcon)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        private IContainer components = null;

        private ListBox m_UserList;
        private ButtonControl.Button m_CallBtn;
        private ButtonControl.Button m_DeclineBtn;
        private PictureBox m_CallGreenIcon;
        private PictureBox m_CallRedIcon;
        private PictureBox m_MuteGrayIcon;
        private PictureBox m_MuteYellowIcon;
    }
}
