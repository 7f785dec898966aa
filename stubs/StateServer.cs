// Stand-in for the STM state manager server: one in-memory state shared by every user's connection in this
// process. It keeps classrooms, users, sessions and user properties, delivers objects from one user to another
// and raises the events on every connection, at once and on the calling thread. No sound is streamed: the audio
// properties given are kept per session and per user, where a host can read them.
using System;
using System.Collections.Generic;
using System.Linq;

using STM.Enums;
using STM.Events;
using STM.Objects;

namespace STM
{
    public class StateServer : IClassRoomList
    {
        internal readonly List<ClassRoom> ClassRooms = new List<ClassRoom>();
        internal readonly List<Connection> Connections = new List<Connection>();

        public int Count { get { return ClassRooms.Count; } }

        public IClassRoom GetClassRoomInterface(int index) { return ClassRooms[index]; }

        public ClassRoom AddClassRoom(string name)
        {
            ClassRoom classroom = new ClassRoom(name);
            ClassRooms.Add(classroom);
            return classroom;
        }

        /// <summary>Connects a new user, named by the property "user_name", and so has it join the classroom.</summary>
        public Connection Connect(ClassRoom classroom, string userName, UserType type = UserType.Local)
        {
            User user = new User(type);
            user.State["user_name"] = userName;
            Connection connection = new Connection(this, user);
            Connections.Add(connection);
            connection.Join(classroom);
            return connection;
        }
    }

    public class UserList : IUserList
    {
        internal readonly List<IUser> Items = new List<IUser>();

        public int Count { get { return Items.Count; } }

        public IUser GetUserInterface(int index) { return Items[index]; }

        public bool Contains(IUser user) { return Items.Contains(user); }
    }

    public class User : IUser, IStateListOwner, IStateList
    {
        internal readonly Dictionary<string, object> State = new Dictionary<string, object>();

        public User(UserType type) { Type = type; }

        public UserType Type { get; private set; }

        public IStateList StateListInterface { get { return this; } }

        public object GetProperty(string name)
        {
            object value;
            return State.TryGetValue(name, out value) ? value : null;
        }
    }

    public class ClassRoom : IClassRoom
    {
        public ClassRoom(string name) { Name = name; }

        public string Name { get; private set; }

        public UserList Users { get; } = new UserList();

        public IUserList UserListInterface { get { return Users; } }

        public List<Session> Sessions { get; } = new List<Session>();
    }

    public class Session : ISession
    {
        public Session(string id) { SessionId = id; }

        public string SessionId { get; private set; }

        public UserList Users { get; } = new UserList();

        public IUserList UserListInterface { get { return Users; } }

        /// <summary>The properties that audio was started with; empty while it is not.</summary>
        public PropertyBag Audio { get; } = new PropertyBag();

        /// <summary>Each user's audio properties in this session.</summary>
        public Dictionary<IUser, PropertyBag> UserAudio { get; } = new Dictionary<IUser, PropertyBag>();
    }

    /// <summary>One user's connection to the shared state.</summary>
    public class Connection : IStateManager, ICommonOperations, IAudioOperations, IStateManagerEvents
    {
        private readonly StateServer m_Server;
        private readonly Dictionary<string, STMUserPropertyChanged> m_Hooks = new Dictionary<string, STMUserPropertyChanged>();

        internal Connection(StateServer server, User user)
        {
            m_Server = server;
            User = user;
        }

        public User User { get; private set; }

        public event STMUserObjectReceived eventUserObjectReceived;
        public event STMClassRoomUserChanged eventClassRoomUserChanged;
        public event STMClassRoomSessionChanged eventClassRoomSessionChanged;
        public event STMSessionUserChanged eventSessionUserChanged;

        public void WhoAmI(ref IUser user) { user = User; }

        public IClassRoomList ClassRoomListInterface { get { return m_Server; } }

        public ICommonOperations CommonOperationsInterface { get { return this; } }

        public IAudioOperations AudioOperationsInterface { get { return this; } }

        public IStateManagerEvents Events { get { return this; } }

        public void HookProperty(string property, STMUserPropertyChanged handler)
        {
            STMUserPropertyChanged hooked;
            m_Hooks.TryGetValue(property, out hooked);
            m_Hooks[property] = hooked + handler;
        }

        public void UnhookProperty(string property, STMUserPropertyChanged handler)
        {
            STMUserPropertyChanged hooked;
            if (m_Hooks.TryGetValue(property, out hooked)) m_Hooks[property] = hooked - handler;
        }

        public void SendObject(IClassRoom classroom, IUser user, object o)
        {
            Each(c => { if (c.User == user) c.eventUserObjectReceived?.Invoke(User, classroom, o); });
        }

        public void SetState(IClassRoom classroom, IUser user, IPropertyBag properties)
        {
            User owner = (User)user;
            foreach (KeyValuePair<string, object> property in properties)
            {
                StateOperation operation = owner.State.ContainsKey(property.Key) ? StateOperation.PROPERTY_CHANGED : StateOperation.PROPERTY_ADDED;
                owner.State[property.Key] = property.Value;
                RaiseProperty(classroom, owner, property.Key, operation, properties.VisibleToAll);
            }
        }

        public void RemoveState(IClassRoom classroom, IUser user, IPropertyBag properties)
        {
            User owner = (User)user;
            foreach (KeyValuePair<string, object> property in properties)
            {
                if (owner.State.Remove(property.Key)) RaiseProperty(classroom, owner, property.Key, StateOperation.PROPERTY_REMOVED, properties.VisibleToAll);
            }
        }

        public ISession CreateSession(IClassRoom classroom, string sessionId, SessionType type)
        {
            Session session = new Session(sessionId);
            ((ClassRoom)classroom).Sessions.Add(session);
            Each(c => c.eventClassRoomSessionChanged?.Invoke(classroom, session, StateOperation.PROPERTY_ADDED));
            return session;
        }

        public void DeleteSession(IClassRoom classroom, ISession session)
        {
            if (!((ClassRoom)classroom).Sessions.Remove((Session)session)) return;
            Each(c => c.eventClassRoomSessionChanged?.Invoke(classroom, session, StateOperation.PROPERTY_REMOVED));
        }

        public void AddUserToSession(IClassRoom classroom, ISession session, IUser user)
        {
            if (session.UserListInterface.Contains(user)) return;
            ((Session)session).Users.Items.Add(user);
            Each(c => c.eventSessionUserChanged?.Invoke(classroom, session, user, StateOperation.PROPERTY_ADDED));
        }

        public void StartAudio(IClassRoom classroom, ISession session, IPropertyBag properties)
        {
            foreach (KeyValuePair<string, object> property in properties) ((Session)session).Audio[property.Key] = property.Value;
        }

        public void SetProperties(IClassRoom classroom, IUser user, ISession session, IPropertyBag properties)
        {
            Dictionary<IUser, PropertyBag> audio = ((Session)session).UserAudio;
            if (!audio.ContainsKey(user)) audio[user] = new PropertyBag();
            foreach (KeyValuePair<string, object> property in properties) audio[user][property.Key] = property.Value;
        }

        /// <summary>This user joins the classroom.</summary>
        public void Join(ClassRoom classroom)
        {
            classroom.Users.Items.Add(User);
            Each(c => c.eventClassRoomUserChanged?.Invoke(classroom, User, StateOperation.PROPERTY_ADDED));
        }

        /// <summary>This user leaves every classroom it is in, and with each its sessions.</summary>
        public void Leave()
        {
            foreach (ClassRoom classroom in m_Server.ClassRooms.Where(c => c.Users.Contains(User)).ToArray())
            {
                foreach (Session session in classroom.Sessions.Where(s => s.Users.Contains(User)).ToArray())
                {
                    session.Users.Items.Remove(User);
                    Each(c => c.eventSessionUserChanged?.Invoke(classroom, session, User, StateOperation.PROPERTY_REMOVED));
                }
                classroom.Users.Items.Remove(User);
                Each(c => c.eventClassRoomUserChanged?.Invoke(classroom, User, StateOperation.PROPERTY_REMOVED));
            }
        }

        private void Each(Action<Connection> raise)
        {
            foreach (Connection connection in m_Server.Connections.ToArray()) raise(connection);
        }

        private void RaiseProperty(IClassRoom classroom, User owner, string property, StateOperation operation, bool visibleToAll)
        {
            Each(c =>
            {
                STMUserPropertyChanged handler;
                if ((visibleToAll || (c.User == owner)) && c.m_Hooks.TryGetValue(property, out handler)) handler?.Invoke(classroom, owner, property, owner, operation);
            });
        }
    }
}
