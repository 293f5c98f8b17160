/*
 * Shows a message in a small, borderless, topmost window that closes itself five seconds after the
 * pointer leaves it. Hovering stops the timer and makes the window opaque, while leaving dims it
 * again and restarts the countdown. A left press lets the user drag the window and a right press
 * closes it. The label fills the whole form, so the same handlers are wired to both.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using NodeNet;

namespace PriviTro
{
    class WinToast : Form
    {
        /// <summary>
        /// Id of the pending close timeout; zero means none is pending, which StartTimer and
        /// StopTimer rely on.
        /// </summary>
        long timerID;
        Label label;

        public WinToast()
        {
        }

        public void Popup(string msg)
        {
            FormBorderStyle = FormBorderStyle.None;

            BackColor = Color.Black; // Base color
            BackColor = Color.FromArgb(95, 86, 75); // MetroPack brown

            MaximizeBox = false;
            MinimizeBox = false;

            // The countdown starts before Show, so the DoMouseLeave call below only sets the
            // dimmed opacity, since a timer is already pending.
            StartTimer();

            this.Size = new Size(360, 130);

            TopMost = true;

            label = new System.Windows.Forms.Label();
            label.Text = msg;
            label.ForeColor = Color.White;
            label.Location = new System.Drawing.Point(0, 0);
            label.Dock = System.Windows.Forms.DockStyle.Fill;

            label.MouseEnter += new System.EventHandler(labelMouseEnter);
            label.MouseLeave += new System.EventHandler(labelMouseLeave);
            label.MouseDown += new System.Windows.Forms.MouseEventHandler(labelMouseDown);

            this.Controls.Add(label);

            DoMouseLeave();
            Show();
        }

        void StopTimer()
        {
            if (timerID == 0)
                return;
            Node.ClearTimeout(timerID);
            timerID = 0;
        }

        /// <summary>
        /// Does nothing while a timeout is pending, so repeated leave events never stack several
        /// closes.
        /// </summary>
        void StartTimer()
        {
            if (timerID != 0)
                return;
            // Close must run on the UI thread that made the form.
            timerID = Node.SetUITimeout(5000, onTimer);
        }

        void onTimer()
        {
            Close();
        }

        void DoMouseEnter()
        {
            StopTimer();
            Opacity = 1;
        }

        void DoMouseLeave()
        {
            try
            {
                Opacity = .75;
                StartTimer();
            }
            catch (Exception)
            {
                ;
            }
        }

        /// <summary>
        /// A left press cancels the close so the window stays open while dragged; leaving it
        /// afterwards restarts the countdown.
        /// </summary>
        void DoMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                StopTimer();

                // Hook so the form is draggable
                Capture = false;
                Message msg = Message.Create(Handle, 161, new IntPtr(2), IntPtr.Zero);
                WndProc(ref msg);
            }
            else if (e.Button == MouseButtons.Right)
            {
                Close();
            }
        }

       void labelMouseEnter(object sender, EventArgs e)
        {
            DoMouseEnter();
        }

        void labelMouseLeave(object sender, EventArgs e)
        {
            DoMouseLeave();
        }

        /// <summary>
        /// MouseDown on a Label supplies MouseEventArgs, so the cast holds.
        /// </summary>
        void labelMouseDown(object sender, EventArgs e)
        {
            DoMouseDown((MouseEventArgs)e);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            DoMouseEnter();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            DoMouseLeave();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            DoMouseDown(e);
        }
    }
}
