namespace nms.tests {
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

  public class StartTests {
    static string devices = Lab.Devices("<Hub ip=\"127.0.5.0\" mask=\"255.255.255.0\" x=\"300\" y=\"40\" />",
      Lab.Device("a", "127.0.5.1", false), Lab.Device("b", "127.0.5.2", false),
      "<Device><hide>False</hide><sysName>z</sysName><ip>127.0.5.9</ip><sysLocation /><sysContact /><type>2</type><SNMPcheck>True</SNMPcheck>"
      + "<hasCDP>False</hasCDP><ifNumber>0</ifNumber></Device>", Lab.Device("c", "127.0.5.3", false));

    // Here the trap port is taken, and a device before the last has no interfaces.
    [Fact]
    public void StartLoadsDevicesAndCloseSavesAll() {
      Lab.Run(() => {
        // Holding UDP port 162 exclusively makes the program's trap socket fail, which it must log
        // and then keep running.
        using (Socket taken = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)) {
          taken.ExclusiveAddressUse = true;
          taken.Bind(new IPEndPoint(IPAddress.Any, 162));
          NMS nms = Lab.Start();
          Assert.Contains("Problem opening the socket for SNMP traps.", Lab.Log());
          // All four devices load, z included, and the hub keeps its saved x of 300.
          Assert.Equal(4, NMS.device.max);
          Assert.Equal("b", NMS.device.devices[1].sysName);
          Assert.Equal(1, NMS.Hub.max);
          Assert.Equal(3, NMS.Hub.hubs[0].number);
          Assert.Equal(300, NMS.Hub.hubs[0].x);
          nms.Close();
          // Close writes discovery.xml with the community public, and device.xml with an Options
          // section, the last device c and the hub position.
          Assert.Contains("<Community>public</Community>", File.ReadAllText("discovery.xml"));
          Assert.Contains("<Options>", File.ReadAllText("device.xml"));
          Assert.Contains("<ip>127.0.5.3</ip>", File.ReadAllText("device.xml"));
          Assert.Contains("x=\"300\"", File.ReadAllText("device.xml"));
          Assert.Contains("Program stopped.", File.ReadAllText("Event.log"));
        }
      }, "device.xml", devices);
    }

    [Fact]
    public void ManualLayoutDragsDevicesAndHubsAndDrawsSubnetLines() {
      Lab.Run(() => {
        // Set before Start, so the map opens in manual layout with subnet lines.
        NMS.manual = true;
        NMS.lines = true;
        NMS nms = Lab.Start();
        Control panel = ((SplitContainer)Lab.Find(nms, "splitContainer1")).Panel1;
        Drag(nms, panel, new Point(200, 20), 40, 10);
        Drag(nms, panel, new Point(300, 0), 20, 10);
        // b moved from (200,20) by (40,10), and the hub from (300,0) by (20,10).
        Assert.Equal(new Point(240, 30), new Point(NMS.device.devices[1].x, NMS.device.devices[1].y));
        Assert.Equal(new Point(320, 10), new Point(NMS.Hub.hubs[0].x, NMS.Hub.hubs[0].y));
        Bitmap map = new Bitmap(panel.Width, panel.Height);
        panel.DrawToBitmap(map, new Rectangle(0, 0, panel.Width, panel.Height));
        Assert.Equal(Color.FromArgb(64, 64, 64).ToArgb(), map.GetPixel(325, 39).ToArgb()); // hub (365,29) to device b (285,49)
        nms.Close();
      }, "device.xml", Lab.Devices("<Hub ip=\"127.0.5.0\" mask=\"255.255.255.0\" x=\"300\" y=\"0\" />",
        Lab.Device("a", "127.0.5.1", false), Lab.Device("b", "127.0.5.2", false, 200, 20), Lab.Device("c", "127.0.5.3", false, 100, 0)));
    }

    // Drags what stands at map position at (an icon's top left) with the left mouse button.
    static void Drag(NMS nms, Control panel, Point at, int dx, int dy) {
      // Screen point = window corner + (4, 54) + at + (45, 19); for at (200,20) that is Left +
      // 249, Top + 93.
      Cursor.Position = new Point(nms.Left + 4 + at.X + 45, nms.Top + 54 + at.Y + 19);
      Raise(panel, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
      Cursor.Position = new Point(Cursor.Position.X + dx, Cursor.Position.Y + dy);
      Raise(panel, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 0, 0, 0));
      // Ends the sequence with a capture change instead of a mouse up.
      Raise(panel, "OnMouseCaptureChanged", EventArgs.Empty);
    }

    static void Raise(Control control, string name, EventArgs e) {
      // The On... handlers are protected, so they are looked up on Control by reflection and
      // invoked with the single EventArgs argument.
      typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });
    }
  }
}
