using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using MxScout.Core;
using MxScout.UI;
using Xunit;

namespace MxScout.Tests
{
    /// <summary>J3's idle lock: the main window's idle timer, with the idle time from the user32 stand-in
    /// (the X server's idle time under Xvfb).</summary>
    public class IdleLockTests
    {
        static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

        [Fact]  // J3: "never" doesn't lock; with 1 idle minute and no input the timer locks MxScout, and logging in carries on
        public void IdleTimer_LocksAfterTheIdleMinutes()
        {
            TempHome.Fresh("idle");
            ConfigStore.Load();
            var cfg = ConfigStore.Config;
            cfg.FirstRunDone = true; cfg.LastVersionSeen = "1.17.0"; cfg.Settings.AutoUpdate = false;
            Users.Ensure();
            var ann = new UserAccount { Name = "ann", GroupId = "admins" };
            Users.SetPassword(ann, "idle-lock-pw");
            cfg.Settings.Users.Add(ann);
            cfg.Settings.UsersEnabled = true;
            Assert.Equal("", Users.LogIn("ann", "idle-lock-pw"));

            Exception err = null;
            var ui = new Thread(() =>
            {
                try
                {
                    using (var f = new MainForm())
                    {
                        f.Show();
                        var timer = (System.Windows.Forms.Timer)typeof(MainForm).GetField("_idleTimer", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(f);
                        Action tick = () => typeof(System.Windows.Forms.Timer).GetMethod("OnTick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(timer, new object[] { EventArgs.Empty });
                        var idle = typeof(MainForm).GetMethod("IdleMinutes", BindingFlags.Static | BindingFlags.NonPublic);
                        // The X server counts idle time from its start: wait (a minute at most) for the one idle
                        // minute, then tick here rather than wait up to 15 s for the timer (stopped, so only these ticks count).
                        timer.Stop();
                        for (var sw = Stopwatch.StartNew(); (double)idle.Invoke(null, null) < 1; Thread.Sleep(100))
                        {
                            Assert.True(sw.Elapsed.TotalSeconds < 75, "idle time stays at " + idle.Invoke(null, null) + " minutes");
                            Application.DoEvents();
                        }
                        // answers any login box (a locked one can only be left by logging in), noting who was in meanwhile
                        var boxes = new List<string>();
                        var answer = new System.Windows.Forms.Timer { Interval = 100 };
                        answer.Tick += (s, e) =>
                        {
                            var login = Application.OpenForms.OfType<LoginForm>().FirstOrDefault(x => x.Visible);
                            if (login == null || login.DialogResult == DialogResult.OK) return;
                            boxes.Add(login.Text + " / " + Users.Who);
                            var text = All(login).OfType<TextBox>().ToList();
                            text[0].Text = "ann"; text[1].Text = "idle-lock-pw";
                            All(login).OfType<Button>().Single(b => b.Text == "Log In").PerformClick();
                        };
                        answer.Start();
                        tick();   // LockAfterMinutes 0: never
                        Assert.Empty(boxes);
                        cfg.Settings.LockAfterMinutes = 1;
                        tick();   // returns once the lock's login box has closed
                        Assert.Equal(new[] { "MxScout is locked / (nobody)" }, boxes);
                        Assert.Same(ann, Users.Current);
                        Assert.Contains("LOG OFF  ann  locked after 1 idle minutes", File.ReadAllText(Users.LogFile));
                    }
                }
                catch (Exception e) { err = e; }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(ui.Join(TimeSpan.FromMinutes(3)), "the UI thread hung");
            Users.LogOff("test over");
            if (err != null) throw new Exception("on the UI thread: " + err.Message, err);
        }
    }
}
