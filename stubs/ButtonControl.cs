// Stand-in for the ButtonControl library's picture button: a Windows Forms button that draws the image of its
// state (normal, highlight, disabled, clicked) and raises EventButton when it is clicked while enabled.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ButtonControl
{
    public enum EventTypeButton
    { Click }

    public enum ButtonProperty
    { PreSized }

    public class MyEventArgs : EventArgs
    {
        public MyEventArgs(EventTypeButton type)
        {
            Event = type;
        }

        public EventTypeButton Event { get; private set; }
    }

    public delegate void MyEventHandler(object sender, MyEventArgs e);

    public class Button : System.Windows.Forms.Button
    {
        private Image[] m_Images;
        private bool m_PreSized;
        private bool m_MouseDown;
        private readonly ToolTip m_ToolTip = new ToolTip();

        public event MyEventHandler EventButton;

        public Image ButtonImage
        {
            get { return Image; }
            set { Image = value; }
        }

        public string ButtonText
        {
            get { return Text; }
            set { Text = value; }
        }

        public Color ColorizeWith { get; set; }

        public string Tooltip
        {
            get { return m_ToolTip.GetToolTip(this); }
            set { m_ToolTip.SetToolTip(this, value); }
        }

        /// <summary>The normal, highlight, disabled and clicked images; unless PreSized the button takes the first one's size.</summary>
        public void SetImages(Image[] images)
        {
            m_Images = images;
            if (!m_PreSized) Size = images[0].Size;
            Invalidate();
        }

        public void SetProperty(ButtonProperty property, bool value)
        {
            if (property == ButtonProperty.PreSized) m_PreSized = value;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (m_Images == null)
            {
                base.OnPaint(e);
                return;
            }
            int index = !Enabled ? 2 : m_MouseDown ? 3 : ClientRectangle.Contains(PointToClient(MousePosition)) ? 1 : 0;
            e.Graphics.DrawImage(m_Images[index], ClientRectangle);
            if (!ColorizeWith.IsEmpty)
            {
                using (Brush tint = new SolidBrush(Color.FromArgb(96, ColorizeWith))) e.Graphics.FillRectangle(tint, ClientRectangle);
            }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            m_MouseDown = true;
            Invalidate();
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            m_MouseDown = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            if (Enabled && (EventButton != null)) EventButton(this, new MyEventArgs(EventTypeButton.Click));
        }
    }
}
