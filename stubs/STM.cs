// Stand-in for the STM state manager's interfaces (the server that the classroom's computers share):
// only the members that PhoneControl calls. StateServer.cs holds the in-memory state behind them.
using System.Collections.Generic;

using STM.Enums;
using STM.Events;
using STM.Objects;

namespace STM.Enums
{
    public enum StateOperation
    { PROPERTY_ADDED, PROPERTY_REMOVED, PROPERTY_CHANGED }

    public enum SessionType
    { Group, Circuit }

    public enum UserType
    { Local, Remote }
}

namespace STM.Objects
{
    public interface IPropertyBag : IEnumerable<KeyValuePair<string, object>>
    {
        bool VisibleToAll { get; }
    }

    public class PropertyBag : Dictionary<string, object>, IPropertyBag
    {
        public bool VisibleToAll { get; set; }

        public void SetProperty(string name, object value)
        {
            this[name] = value;
        }
    }

    public interface IStateList
    {
        object GetProperty(string name);
    }

    public interface IStateListOwner
    {
        IStateList StateListInterface { get; }
    }

    public interface IUser
    {
        UserType Type { get; }
    }

    public interface IUserList
    {
        int Count { get; }
        IUser GetUserInterface(int index);
        bool Contains(IUser user);
    }

    public interface IClassRoom
    {
        string Name { get; }
        IUserList UserListInterface { get; }
    }

    public interface IClassRoomList
    {
        int Count { get; }
        IClassRoom GetClassRoomInterface(int index);
    }

    public interface ISession
    {
        string SessionId { get; }
        IUserList UserListInterface { get; }
    }
}

namespace STM.Events
{
    public delegate void STMUserObjectReceived(IUser sender, IClassRoom classroom, object o);
    public delegate void STMClassRoomUserChanged(IClassRoom classroom, IUser user, StateOperation operation);
    public delegate void STMClassRoomSessionChanged(IClassRoom classroom, ISession session, StateOperation operation);
    public delegate void STMSessionUserChanged(IClassRoom classroom, ISession session, IUser user, StateOperation operation);
    public delegate void STMUserPropertyChanged(IClassRoom classroom, IUser user, string property, IStateList value, StateOperation operation);

    public interface IStateManagerEvents
    {
        event STMUserObjectReceived eventUserObjectReceived;
        event STMClassRoomUserChanged eventClassRoomUserChanged;
        event STMClassRoomSessionChanged eventClassRoomSessionChanged;
        event STMSessionUserChanged eventSessionUserChanged;
        void HookProperty(string property, STMUserPropertyChanged handler);
        void UnhookProperty(string property, STMUserPropertyChanged handler);
    }
}

namespace STM
{
    public interface IStateManager
    {
        void WhoAmI(ref IUser user);
        IClassRoomList ClassRoomListInterface { get; }
        ICommonOperations CommonOperationsInterface { get; }
        IAudioOperations AudioOperationsInterface { get; }
        IStateManagerEvents Events { get; }
    }

    public interface ICommonOperations
    {
        IStateManagerEvents Events { get; }
        void SendObject(IClassRoom classroom, IUser user, object o);
        void SetState(IClassRoom classroom, IUser user, IPropertyBag properties);
        void RemoveState(IClassRoom classroom, IUser user, IPropertyBag properties);
        ISession CreateSession(IClassRoom classroom, string sessionId, SessionType type);
        void DeleteSession(IClassRoom classroom, ISession session);
        void AddUserToSession(IClassRoom classroom, ISession session, IUser user);
    }

    public interface IAudioOperations
    {
        void StartAudio(IClassRoom classroom, ISession session, IPropertyBag properties);
        void SetProperties(IClassRoom classroom, IUser user, ISession session, IPropertyBag properties);
    }
}
