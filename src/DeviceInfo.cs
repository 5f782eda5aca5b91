/*
 * Shows one device's SNMP details and interface table, and writes back its hide, no-alarm and
 * per-interface NAT address settings. The caller sets dev, an index into NMS.device.devices,
 * before showing the form, because DeviceInfo_Load reads it to fill the label and the grid. OK
 * checks every NAT cell before changing anything, so one bad address leaves the whole device
 * untouched. OK and Delete both set NMS.deviceChanged and close the form.
 */
namespace nms {
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Net;

  //
  // The details of one device: its SNMP data and interfaces, and the
  // hide, alarm, NAT address and delete settings that device.xml keeps.
  //
  public class DeviceInfo : Form {
    public int dev;
    /// <summary>
    /// Indexed by Device.type, so the info text can only be built for a type of 0, 1 or 2.
    /// </summary>
    static private string[] typetxt = { "host", "CDP device", "SNMP device" };

    private Label labelInfo;
    private CheckBox checkHide;
    private CheckBox checkNoAlarm;
    private DataGridView gridInterfaces;
    private Button buttonOK;
    private Button buttonDelete;

    public DeviceInfo() {
      InitializeComponent();
    }

    private void InitializeComponent() {
      this.labelInfo = new Label();
      this.checkHide = new CheckBox();
      this.checkNoAlarm = new CheckBox();
      this.gridInterfaces = new DataGridView();
      this.buttonOK = new Button();
      this.buttonDelete = new Button();
      this.SuspendLayout();
      //
      // labelInfo
      //
      this.labelInfo.Location = new Point(12, 12);
      this.labelInfo.Size = new Size(500, 120);
      //
      // checkHide
      //
      this.checkHide.Location = new Point(520, 12);
      this.checkHide.Name = "checkHide";
      this.checkHide.Size = new Size(200, 20);
      this.checkHide.Text = "Hide (no scan, no traffic)";
      //
      // checkNoAlarm
      //
      this.checkNoAlarm.Location = new Point(520, 35);
      this.checkNoAlarm.Name = "checkNoAlarm";
      this.checkNoAlarm.Size = new Size(200, 20);
      this.checkNoAlarm.Text = "No alarm";
      //
      // gridInterfaces
      //
      this.gridInterfaces.AllowUserToAddRows = false;
      this.gridInterfaces.AllowUserToDeleteRows = false;
      this.gridInterfaces.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      this.gridInterfaces.Location = new Point(12, 138);
      this.gridInterfaces.Name = "gridInterfaces";
      this.gridInterfaces.Size = new Size(776, 220);
      foreach (string column in new string[] { "ifIndex", "ifDescr", "ifType", "ifPhysAddress", "ifAdminStatus", "ifOperStatus",
          "ipAdEntAddr", "ipAdEntNetMask", "status", "ifInOctets", "ifOutOctets", "ifInErrors", "ifOutErrors", "NATaddress" }) {
        this.gridInterfaces.Columns[this.gridInterfaces.Columns.Add(column, column)].ReadOnly = (column != "NATaddress");
      }
      //
      // buttonOK
      //
      this.buttonOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      this.buttonOK.Location = new Point(632, 366);
      this.buttonOK.Name = "buttonOK";
      this.buttonOK.Text = "OK";
      this.buttonOK.Click += new EventHandler(this.OKClick);
      //
      // buttonDelete
      //
      this.buttonDelete.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
      this.buttonDelete.Location = new Point(713, 366);
      this.buttonDelete.Name = "buttonDelete";
      this.buttonDelete.Text = "Delete";
      this.buttonDelete.Click += new EventHandler(this.DeleteClick);
      //
      // DeviceInfo
      //
      this.ClientSize = new Size(800, 400);
      this.Controls.Add(this.labelInfo);
      this.Controls.Add(this.checkHide);
      this.Controls.Add(this.checkNoAlarm);
      this.Controls.Add(this.gridInterfaces);
      this.Controls.Add(this.buttonOK);
      this.Controls.Add(this.buttonDelete);
      this.Name = "DeviceInfo";
      this.Load += new EventHandler(this.DeviceInfo_Load);
      this.ResumeLayout(false);
    }

    private void DeviceInfo_Load(object sender, EventArgs e) {
      NMS.device.Device d = NMS.device.devices[dev];
      // uptime counts hundredths of a second: 360000 times 10.0 gives 3600000 ms, which is shown
      // as 01:00:00.
      labelInfo.Text = "Name: " + d.sysName + "\r\nAddress: " + d.ip + "\r\nLocation: " + d.sysLocation
        + "\r\nContact: " + d.sysContact + "\r\nUptime: " + TimeSpan.FromMilliseconds(d.uptime * 10.0)
        + "\r\nType: " + typetxt[d.type] + "\r\nSNMP: " + d.SNMPcheck + "\r\nCDP: " + d.hasCDP;
      checkHide.Checked = d.hide;
      checkNoAlarm.Checked = d.noAlarm;
      for (int i = 0; i < d.ifNumber; i++) {
        NMS.device.InterfaceInfo f = d.ifInf[i];
        gridInterfaces.Rows.Add(f.ifIndex, f.ifDescr, f.ifType, f.ifPhysAddress, f.ifAdminStatus, f.ifOperStatus, f.ipAdEntAddr,
          f.ipAdEntNetMask, f.status, f.ifInOctets, f.ifOutOctets, f.ifInErrors, f.ifOutErrors, f.NATaddress);
      }
    }

    private void OKClick(object sender, EventArgs e) {
      NMS.device.Device d = NMS.device.devices[dev];
      string[] nat = new string[d.ifNumber];
      IPAddress ip;
      // Commits the cell still being edited, so that the value typed into it is read below.
      gridInterfaces.EndEdit();
      for (int i = 0; i < d.ifNumber; i++) {
        nat[i] = Convert.ToString(gridInterfaces.Rows[i].Cells["NATaddress"].Value).Trim();
        // An empty cell means no NAT address; any other text must parse, and the first bad one
        // stops the save.
        if (nat[i] != "" && !IPAddress.TryParse(nat[i], out ip)) {
          MessageBox.Show("Not an IP address: " + nat[i], Text);
          return;
        }
      }
      for (int i = 0; i < d.ifNumber; i++) d.ifInf[i].NATaddress = nat[i];
      d.hide = checkHide.Checked;
      d.noAlarm = checkNoAlarm.Checked;
      NMS.deviceChanged = true;
      Close();
    }

    private void DeleteClick(object sender, EventArgs e) {
      NMS.device.devices[dev].deleted = true;
      NMS.deviceChanged = true;
      Close();
    }
  }
}
