using System;
using System.Windows.Forms;

using PhoneControl;
using STM;
using STM.Enums;
using STM.Objects;

/// <summary>
/// A host's part and no more: the in-memory state, one classroom with three users, one group session holding
/// all three, and one window with a PhoneView for each user.
/// </summary>
static class Program
{
    [STAThread]
    static void Main()
    {
        StateServer server = new StateServer();
        ClassRoom room = server.AddClassRoom("Room 1");
        Connection[] users = { server.Connect(room, "Anna"), server.Connect(room, "Ben"), server.Connect(room, "Carla") };
        ISession group = users[0].CreateSession(room, "group", SessionType.Group);
        foreach (Connection user in users) user.AddUserToSession(room, group, user.User);

        Form form = new Form { Text = "PhoneControl: one classroom", AutoSize = true };
        FlowLayoutPanel phones = new FlowLayoutPanel { AutoSize = true };
        form.Controls.Add(phones);
        foreach (Connection user in users)
        {
            GroupBox box = new GroupBox { Text = (string)user.User.GetProperty("user_name"), AutoSize = true };
            PhoneView view = new PhoneView { Top = 20 };
            box.Controls.Add(view);
            phones.Controls.Add(box);
            view.SetSTMInterface(user);
            view.SetGroup(group);
            view.SetCommand(CommandType.Enable);
        }
        Application.Run(form);
    }
}
