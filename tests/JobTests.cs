/*
 * Starts NMS on prepared files and waits through Lab.Until for what its background work does on
 * its own: discovery, trap receiving, ping scanning with alarms, traffic collection with graphs
 * and printing, and the CDP re-check. The router string loads a single device, labrouter at
 * 127.0.0.1. Results are read from NMS.device, from the event log through Lab.Log, and from the
 * files the program writes, such as the rrd files and Event.log.
 */
namespace nms.tests {
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using Xunit;

  // The jobs that run by themselves, against the lab's hosts and its SNMP device 127.0.0.1.
  public class JobTests {
    static string router = Lab.Devices("", Lab.Device("labrouter", "127.0.0.1", true));

    [Fact]
    public void DiscoveryAddsTheHostsWithTheirSnmpData() {
      Lab.Run(() => {
        NMS nms = Lab.Start();
        Assert.True(Lab.Until(() => NMS.device.max == 3, 30));
        NMS.device.Device agent = NMS.device.devices[NMS.device.FindIP(IPAddress.Parse("127.0.0.1"))];
        Assert.Equal("labrouter", agent.sysName);
        Assert.Equal("lab", agent.sysLocation);
        // Type 1 is the entry "CDP device" in DeviceInfo's typetxt.
        Assert.Equal(1, agent.type);
        Assert.Equal("lo", agent.ifInf[0].ifDescr);
        Assert.Equal("255.255.0.0", agent.ifInf[0].ipAdEntNetMask);
        NMS.device.Device host = NMS.device.devices[NMS.device.FindIP(IPAddress.Parse("127.0.0.3"))];
        Assert.Equal("127.0.0.3", host.sysName);
        Assert.False(host.SNMPcheck);
        nms.Close();
      }, "discovery.xml", Lab.Discovery("127.0.0.1", "127.0.0.4"));
    }

    [Fact]
    public void TrapIsLoggedAndItsAgentAddedOrScannedAgain() {
      Lab.Run(() => {
        NMS nms = Lab.Start();
        string name = new string('n', 150); // makes the varbind list 128 to 255 bytes long
        Lab.Shell("snmptrap -v 1 -c public 127.0.0.1:162 1.3.6.1.4.1.9 127.0.0.5 2 0 '' 1.3.6.1.2.1.2.2.1.1.2 i 2 1.3.6.1.2.1.1.5.0 s " + name);
        Assert.True(Lab.Until(() => Lab.Log().Contains("SNMP Trap: 127.0.0.5, linkDown:0, "), 20));
        Assert.Contains("[ifIndex.2]2, ", Lab.Log());
        Assert.Contains(name + ", ", Lab.Log());
        Assert.NotEqual(-1, NMS.device.FindIP(IPAddress.Parse("127.0.0.5")));
        Lab.Shell("snmptrap -v 1 -c public 127.0.0.1:162 1.3.6.1.4.1.9 127.0.0.1 3 0 '' 1.3.6.1.2.1.2.2.1.1.1 i 1");
        Assert.True(Lab.Until(() => Lab.Log().Contains("SNMP Trap: 127.0.0.1, linkUp:0, [ifIndex.1]1, labrouter"), 20));
        nms.Close();
      }, "device.xml", router);
    }

    // The four devices before the host have an address that can't be pinged.
    static string unpingable = Lab.Device("nat", "127.1.0.6", false).Replace("</status>", "</status><NATaddress>127.1.0.256</NATaddress>");

    [Fact]
    public void ScanMarksAHostThatStopsAnsweringDownAndAlarmsUntilAcknowledged() {
      Lab.Run(() => {
        Lab.Shell("ip addr replace 127.1.0.5/32 dev lo");
        NMS nms = Lab.Start();
        // Index 4 is the host, after the four copies of the unpingable device.
        NMS.device.Device host = NMS.device.devices[4];
        Assert.True(Lab.Until(() => host.pingdata != "", 30));
        NMS.RRDTool.gclock = DateTime.Now.AddHours(1); // as if the clock were set back an hour
        int good = host.ifInf[0].goodbad;
        // Waits until goodbad on the first interface has grown by more than 4 before the address
        // is taken away.
        Assert.True(Lab.Until(() => host.ifInf[0].goodbad > good + 4, 30));
        Lab.Shell("ip addr del 127.1.0.5/32 dev lo");
        Assert.True(Lab.Until(() => Lab.Log().Contains("Interface down host:Unknown - 127.1.0.5"), 60));
        // After the down message the test expects status 3, with the alarm unacknowledged until
        // the Acknowledge Alarms menu item.
        Assert.Equal(3, host.ifInf[0].status);
        Assert.False(host.ifInf[0].alarmack);
        Lab.Menu(nms, "Acknowledge Alarms");
        Assert.True(host.ifInf[0].alarmack);
        nms.Close();
        // The ping data is kept after close in a file named P, then the address, then .rrd.
        Assert.True(File.Exists("P127.1.0.5.rrd"));
      }, "device.xml", Lab.Devices("", unpingable, unpingable, unpingable, unpingable, Lab.Device("host", "127.1.0.5", false)));
    }

    [Fact]
    public void TrafficIsCollectedAndItsDayGraphShownAndPrinted() {
      Lab.Run(() => {
        // Set before Start, so the program starts with a 2000 ms collect interval.
        NMS.SNMPCollectInterval = 2000;
        NMS nms = Lab.Start();
        Assert.True(Lab.Until(() => File.Exists("S127.0.0.1.rrd"), 20));
        Form dialog = null;
        // Lab.Modal opens the day graph from the device menu and hands the shown form to the
        // second delegate, which clicks its first control to print, accepts the print dialog and
        // then closes the graph.
        Form graph = Lab.Modal(() => Lab.DeviceMenu(nms, 0, "Day traffic lo"), shown => {
          dialog = Lab.Modal(() => ((Button)shown.Controls[0]).PerformClick(), print => print.AcceptButton.PerformClick());
          shown.Close();
        });
        Assert.IsType<NMS.graph>(graph);
        Assert.True(File.Exists("g1.png"));
        Assert.Equal(DialogResult.OK, dialog.DialogResult);
        // Looks for a PostScript job in the spool folder beside the CUPS_SERVER path.
        Lab.Shell("grep -q '^%!PS' $(dirname $CUPS_SERVER)/spool/d*");
        Assert.True(nms.Visible);
        nms.Close();
        Assert.DoesNotContain("RRDtool Stderr", File.ReadAllText("Event.log"));
      }, "device.xml", router);
    }

    [Fact]
    public void ReCheckAddsCdpNeighbours() {
      Lab.Run(() => {
        NMS nms = Lab.Start();
        Assert.True(Lab.Until(() => NMS.device.FindIP(IPAddress.Parse("127.0.0.20")) != -1, 120));
        Assert.Contains("Device changed labrouter has CDP.", Lab.Log());
        nms.Close();
      }, "device.xml", router);
    }
  }
}
