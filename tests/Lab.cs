[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace nms.tests {
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

  //
  // Each test runs the program in an AppDomain of its own (its state is static, and NMS starts once
  // a domain), inside stubs/lab, in a new working folder that holds the program's files and the test's own.
  //
  static class Lab {
    public static void Run(CrossAppDomainDelegate test, params string[] files) {
      Assert.True(Environment.GetEnvironmentVariable("NMS_LAB") == "1", "the tests run inside stubs/lab");
      string folder = Path.Combine(Path.GetTempPath(), "nms-test-" + Guid.NewGuid());
      Directory.CreateDirectory(folder);
      foreach (string name in new string[] { "icons.bmp", "alarm.wav", "nms.htm" }) {
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(folder, name));
      }
      File.WriteAllText(Path.Combine(folder, "discovery.xml"), Discovery("127.0.0.1", "127.0.0.1"));
      for (int i = 0; i < files.Length; i += 2) File.WriteAllText(Path.Combine(folder, files[i]), files[i+1]);
      Environment.CurrentDirectory = folder;
      AppDomain domain = AppDomain.CreateDomain(folder, null, AppDomain.CurrentDomain.SetupInformation);
      domain.SetData("test", test);
      domain.DoCallBack(Guarded);
      string failure = (string)domain.GetData("failure");
      AppDomain.Unload(domain);
      Assert.True(failure == null, failure);
    }

    // xunit's exceptions don't cross domains: the failure comes back as text.
    static void Guarded() {
      try {
        ((CrossAppDomainDelegate)AppDomain.CurrentDomain.GetData("test"))();
      }
      catch (Exception e) {
        AppDomain.CurrentDomain.SetData("failure", e.ToString());
      }
    }

    public static string Discovery(string start, string end) {
      return "<Discovery><Version>1.1</Version><Range><DiscoveryStart>" + start + "</DiscoveryStart><DiscoveryEnd>"
        + end + "</DiscoveryEnd></Range></Discovery>";
    }

    public static string Devices(string hubs, params string[] devices) {
      return "<Devices><Version>1.3</Version>" + hubs + "<Max>" + devices.Length + "</Max>" + string.Join("", devices) + "</Devices>";
    }

    // A device with one interface at ip; an SNMP device's is the lab agent's lo (ifIndex 1).
    public static string Device(string name, string ip, bool snmp, int x = 0, int y = 0) {
      return "<Device><hide>False</hide><sysName>" + name + "</sysName><ip>" + ip + "</ip><sysLocation /><sysContact />"
        + "<type>" + (snmp ? 2 : 0) + "</type><SNMPcheck>" + snmp + "</SNMPcheck><hasCDP>False</hasCDP><Xpos>" + x + "</Xpos><Ypos>" + y
        + "</Ypos><ifNumber>1</ifNumber><Interface><ifIndex>" + (snmp ? 1 : 0) + "</ifIndex><ifDescr>" + (snmp ? "lo" : "Unknown")
        + "</ifDescr><ifType>0</ifType><ifPhysAddress /><ifAdminStatus>" + (snmp ? 1 : 0) + "</ifAdminStatus><ipAdEntAddr>" + ip
        + "</ipAdEntAddr><ipAdEntNetMask>255.255.255.0</ipAdEntNetMask><status>1</status></Interface></Device>";
    }

    // The program as Main starts it: its window shown, with the devices it loaded on the map.
    public static NMS Start() {
      NMS nms = new NMS();
      nms.Show();
      Until(() => !NMS.deviceChanged, 5);
      return nms;
    }

    // Lets the program's timers and windows run until done() or the seconds are up.
    public static bool Until(Func<bool> done, int seconds) {
      DateTime end = DateTime.Now.AddSeconds(seconds);
      while (!done()) {
        if (DateTime.Now > end) return false;
        Application.DoEvents();
        Thread.Sleep(100);
      }
      return true;
    }

    public static string Log() {
      return (string)typeof(NMS).GetField("logdata", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    }

    public static Control Find(Form form, string name) {
      return form.Controls.Find(name, true)[0];
    }

    public static void Menu(NMS nms, string text) {
      foreach (ToolStripMenuItem menu in nms.MainMenuStrip.Items) {
        foreach (ToolStripItem item in menu.DropDownItems) {
          if (item.Text == text) {
            item.PerformClick();
            return;
          }
        }
      }
      Assert.Fail("no menu item " + text);
    }

    // Does open, which shows a modal window (a dialog or a message box), answers that window (by
    // default closes it) and returns it.
    public static Form Modal(Action open, Action<Form> answer = null) {
      Form modal = null;
      System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
      timer.Interval = 300;
      timer.Tick += (sender, e) => {
        foreach (Form form in Application.OpenForms) {
          if (form.Modal) modal = form;
        }
        if (modal != null) {
          timer.Stop();
          if (answer == null) modal.Close();
          else answer(modal);
        }
      };
      timer.Start();
      open();
      timer.Stop();
      return modal;
    }

    // Right click on device dev (the mouse where menu_Popup looks), then a click on the menu item text.
    public static void DeviceMenu(NMS nms, int dev, string text) {
      Cursor.Position = new Point(nms.Left + 4 + NMS.device.devices[dev].x + 45, nms.Top + 54 + NMS.device.devices[dev].y + 19);
      typeof(ContextMenu).GetMethod("OnPopup", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(nms.ContextMenu, new object[] { EventArgs.Empty });
      foreach (MenuItem item in nms.ContextMenu.MenuItems) {
        if (item.Text == text) {
          item.PerformClick();
          return;
        }
      }
      Assert.Fail("no device menu item " + text);
    }

    public static void Shell(string command) {
      Process p = Process.Start("sh", "-c \"" + command + "\"");
      p.WaitForExit();
      Assert.Equal(0, p.ExitCode);
    }
  }
}
