using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

using PhoneControl;
using STM;
using STM.Enums;
using STM.Objects;

/// <summary>
/// What a host does, as example/ does it: a classroom in the in-memory state with its users, one group session
/// holding them, and a form with a PhoneView joined to each user's connection.
/// </summary>
class Classroom : IDisposable
{
    public readonly StateServer Server = new StateServer();
    public readonly ClassRoom Room;
    public readonly ISession Group;
    public readonly List<Connection> Users = new List<Connection>();
    public readonly List<PhoneView> Views = new List<PhoneView>();
    private readonly Form m_Form = new Form();
    private readonly TextWriter m_Console = Console.Out;
    private readonly StringWriter m_Played = new StringWriter();

    public Classroom(params string[] names)
    {
        Console.SetOut(TextWriter.Synchronized(m_Played));
        // Every user is also in a classroom whose name holds "@", listed first, which the views must pass over.
        ClassRoom everyone = Server.AddClassRoom("Everyone@school");
        Room = Server.AddClassRoom("Room 1");
        foreach (string name in names)
        {
            Connection user = Server.Connect(everyone, name);
            user.Join(Room);
            Users.Add(user);
        }
        Group = Users[0].CreateSession(Room, "group", SessionType.Group);
        foreach (Connection user in Users) user.AddUserToSession(Room, Group, user.User);
        m_Form.Size = new Size(400 * names.Length, 300);
        m_Form.Show();
        foreach (Connection user in Users) Views.Add(Join(user));
    }

    public PhoneView Join(Connection user)
    {
        PhoneView view = new PhoneView();
        view.Location = new Point(400 * Views.Count, 0);
        m_Form.Controls.Add(view);
        view.SetSTMInterface(user);
        view.SetGroup(Group);
        view.SetCommand(CommandType.Enable);
        return view;
    }

    public static ListBox List(PhoneView view) { return view.Controls.OfType<ListBox>().Single(); }

    public static Button CallButton(PhoneView view) { return (Button)view.Controls["callBtn"]; }

    public static Button DeclineButton(PhoneView view) { return (Button)view.Controls["declineBtn"]; }

    /// <summary>User <paramref name="from"/> selects user <paramref name="to"/> in the list and clicks the call button.</summary>
    public void Call(int from, int to)
    {
        List(Views[from]).SelectedItem = Users[to].User;
        CallButton(Views[from]).PerformClick();
    }

    /// <summary>User <paramref name="from"/> calls user <paramref name="to"/>, who answers with the call button.</summary>
    public Session SetUpCall(int from, int to)
    {
        Call(from, to);
        CallButton(Views[to]).PerformClick();
        return Room.Sessions.Single(s => s != Group);
    }

    /// <summary>The lines the audio output stand-in wrote for the sounds that it played.</summary>
    public string[] Played(string sound)
    {
        return m_Played.ToString().Split('\n').Where(line => line.Contains(sound)).ToArray();
    }

    public static void WaitFor(Func<bool> condition)
    {
        DateTime end = DateTime.Now.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.Now > end) throw new TimeoutException();
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    public void Dispose()
    {
        m_Form.Dispose();
        Console.SetOut(m_Console);
    }
}
