/*
 * Drives the dialogs against a running NMS main window and checks the program state each one
 * changes. Each test runs inside Lab.Run, starts the window with Lab.Start and closes it at the
 * end; some also pass a file name and its content to Lab.Run, such as device.xml with the devices
 * a and b. The tests type into controls found by their Name, click buttons with PerformClick, and
 * wrap a click that should raise a modal window in Lab.Modal, taking a non-null result as that
 * window.
 */
namespace nms.tests {
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

  public class DialogTests {
    /// <summary>
    /// Two devices, so DeviceInfo can delete index 0 and edit index 1.
    /// </summary>
    static string devices = Lab.Devices("", Lab.Device("a", "127.0.5.1", false), Lab.Device("b", "127.0.5.2", false));

    [Fact]
    public void NewDeviceAddsTheAddressTypedIn() {
      Lab.Run(() => {
        NMS nms = Lab.Start();
        NewDevice dialog = new NewDevice();
        dialog.Show();
        Lab.Find(dialog, "textAddress").Text = "no address";
        // Text that does not parse brings up a message box, adds nothing and keeps the dialog
        // open.
        Assert.NotNull(Lab.Modal(() => ((Button)Lab.Find(dialog, "buttonOK")).PerformClick()));
        Assert.Equal(0, NMS.device.max);
        Assert.False(dialog.IsDisposed);
        Lab.Find(dialog, "textAddress").Text = "127.0.0.7";
        ((Button)Lab.Find(dialog, "buttonOK")).PerformClick();
        Assert.Equal(1, NMS.device.max);
        Assert.Equal("127.0.0.7", NMS.device.devices[0].ip.ToString());
        // Close after a successful add disposes the form, because it was shown modelessly with
        // Show.
        Assert.True(dialog.IsDisposed);
        nms.Close();
      });
    }

    [Fact]
    public void OptionsSetsWhatTheProgramReads() {
      Lab.Run(() => {
        NMS nms = Lab.Start();
        Options dialog = new Options();
        dialog.Show();
        // The dialog shows NMS.SNMPCollectInterval, which the test expects to be 30000 at this
        // point.
        Assert.Equal("30000", Lab.Find(dialog, "textInterval").Text);
        ((CheckBox)Lab.Find(dialog, "checkManual")).Checked = true;
        Lab.Find(dialog, "textCommunity").Text = "private";
        Lab.Find(dialog, "textStart").Text = "127.0.0.2";
        Lab.Find(dialog, "textEnd").Text = "127.0.0.4";
        Lab.Find(dialog, "textInterval").Text = "soon";
        Assert.NotNull(Lab.Modal(() => ((Button)Lab.Find(dialog, "buttonOK")).PerformClick()));
        // The bad interval stops OKClick before any setting is written, so the checked Manual box
        // has not reached NMS.manual.
        Assert.False(NMS.manual);
        Lab.Find(dialog, "textInterval").Text = "1000";
        ((Button)Lab.Find(dialog, "buttonOK")).PerformClick();
        Assert.True(NMS.manual);
        Assert.Equal("private", NMS.community);
        Assert.Equal("127.0.0.4", NMS.Discovery.discoveryEnd.ToString());
        // The collect timer is a private static field, read through reflection to see that
        // ChangeTimer applied the 1000 ms.
        Timer timer = (Timer)typeof(NMS.SNMPCollect).GetField("timer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        Assert.Equal(1000, timer.Interval);
        Lab.Menu(nms, "Discovery");
        Assert.True(Lab.Until(() => NMS.device.max == 2, 20));
        Assert.NotEqual(-1, NMS.device.FindIP(IPAddress.Parse("127.0.0.2")));
        nms.Close();
      });
    }

    [Fact]
    public void DeviceInfoDeleteHideAndNatReachDeviceXml() {
      Lab.Run(() => {
        NMS nms = Lab.Start();
        DeviceInfo info = new DeviceInfo();
        info.dev = 0;
        info.Show();
        ((Button)Lab.Find(info, "buttonDelete")).PerformClick();
        info = new DeviceInfo();
        info.dev = 1;
        info.Show();
        ((CheckBox)Lab.Find(info, "checkHide")).Checked = true;
        DataGridView grid = (DataGridView)Lab.Find(info, "gridInterfaces");
        grid.Rows[0].Cells["NATaddress"].Value = "no address";
        Assert.NotNull(Lab.Modal(() => ((Button)Lab.Find(info, "buttonOK")).PerformClick()));
        // The bad NAT address also blocks the hide setting, since OKClick validates every row
        // before saving anything.
        Assert.False(NMS.device.devices[1].hide);
        grid.Rows[0].Cells["NATaddress"].Value = "127.0.9.9";
        ((Button)Lab.Find(info, "buttonOK")).PerformClick();
        Lab.Menu(nms, "Save");
        string saved = File.ReadAllText("device.xml");
        // Saving drops the deleted device a, so Max counts only b, now hidden and with the NAT
        // address on its first interface.
        Assert.Contains("<Max>1</Max>", saved);
        Assert.DoesNotContain("<sysName>a</sysName>", saved);
        Assert.Contains("<hide>True</hide>", saved);
        Assert.Contains("<NATaddress>127.0.9.9</NATaddress>", saved);
        nms.Close();
      }, "device.xml", devices);
    }

    [Fact]
    public void HelpShowsTheHelpPageAndTheAboutBox() {
      Lab.Run(() => {
        NMS nms = Lab.Start();
        Assert.IsType<AboutBox>(Lab.Modal(() => Lab.Menu(nms, "About ...")));
        File.WriteAllText("viewer", "#!/bin/sh\necho \"$1\" > viewed\n");
        Lab.Shell("chmod +x viewer");
        // The Contents menu item is expected to start the program named in MONO_HELP_VIEWER, here
        // a script that writes its first argument to the file viewed.
        Environment.SetEnvironmentVariable("MONO_HELP_VIEWER", Path.GetFullPath("viewer"));
        Lab.Menu(nms, "Contents ...");
        Assert.True(Lab.Until(() => File.Exists("viewed"), 10));
        // That argument is read as a URI, with backslashes turned to slashes, and its local path
        // must exist.
        Assert.True(File.Exists(new Uri(File.ReadAllText("viewed").Trim().Replace('\\', '/')).LocalPath));
        nms.Close();
      });
    }
  }
}
