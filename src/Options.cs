/*
 * Loads the current NMS settings into the controls when built and writes them back on OK. OKClick
 * checks the discovery range and the collect interval first, so a bad field shows a message and
 * changes no setting at all. After storing the values it calls NMS.SNMPCollect.ChangeTimer and
 * sets NMS.deviceChanged.
 */
namespace nms {
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Net;

  //
  // Action > Options ...: the map, SNMP, discovery and traffic collection settings.
  //
  public class Options : Form {
    private CheckBox checkShowAll;
    private CheckBox checkSortName;
    private CheckBox checkManual;
    private CheckBox checkLines;
    private Label label1;
    private Label label2;
    private Label label3;
    private Label label4;
    private TextBox textCommunity;
    private TextBox textStart;
    private TextBox textEnd;
    private TextBox textInterval;
    private Button buttonOK;
    private Button buttonCancel;

    public Options() {
      InitializeComponent();
      checkShowAll.Checked = NMS.showall;
      checkSortName.Checked = NMS.sortname;
      checkManual.Checked = NMS.manual;
      checkLines.Checked = NMS.lines;
      textCommunity.Text = NMS.community;
      textStart.Text = NMS.Discovery.discoveryStart.ToString();
      textEnd.Text = NMS.Discovery.discoveryEnd.ToString();
      textInterval.Text = NMS.SNMPCollectInterval.ToString();
    }

    private void InitializeComponent() {
      this.checkShowAll = new CheckBox();
      this.checkSortName = new CheckBox();
      this.checkManual = new CheckBox();
      this.checkLines = new CheckBox();
      this.label1 = new Label();
      this.label2 = new Label();
      this.label3 = new Label();
      this.label4 = new Label();
      this.textCommunity = new TextBox();
      this.textStart = new TextBox();
      this.textEnd = new TextBox();
      this.textInterval = new TextBox();
      this.buttonOK = new Button();
      this.buttonCancel = new Button();
      this.SuspendLayout();
      //
      // checkShowAll
      //
      this.checkShowAll.Location = new Point(12, 12);
      this.checkShowAll.Name = "checkShowAll";
      this.checkShowAll.Size = new Size(260, 20);
      this.checkShowAll.Text = "Show hidden devices";
      //
      // checkSortName
      //
      this.checkSortName.Location = new Point(12, 35);
      this.checkSortName.Name = "checkSortName";
      this.checkSortName.Size = new Size(260, 20);
      this.checkSortName.Text = "Sort devices by name (else by address)";
      //
      // checkManual
      //
      this.checkManual.Location = new Point(12, 58);
      this.checkManual.Name = "checkManual";
      this.checkManual.Size = new Size(260, 20);
      this.checkManual.Text = "Manual layout";
      //
      // checkLines
      //
      this.checkLines.Location = new Point(12, 81);
      this.checkLines.Name = "checkLines";
      this.checkLines.Size = new Size(260, 20);
      this.checkLines.Text = "Subnet lines (manual layout)";
      //
      // label1
      //
      this.label1.Location = new Point(12, 115);
      this.label1.Size = new Size(130, 20);
      this.label1.Text = "SNMP community";
      //
      // textCommunity
      //
      this.textCommunity.Location = new Point(150, 112);
      this.textCommunity.Name = "textCommunity";
      this.textCommunity.Size = new Size(120, 20);
      //
      // label2
      //
      this.label2.Location = new Point(12, 141);
      this.label2.Size = new Size(130, 20);
      this.label2.Text = "Discovery start";
      //
      // textStart
      //
      this.textStart.Location = new Point(150, 138);
      this.textStart.Name = "textStart";
      this.textStart.Size = new Size(120, 20);
      //
      // label3
      //
      this.label3.Location = new Point(12, 167);
      this.label3.Size = new Size(130, 20);
      this.label3.Text = "Discovery end";
      //
      // textEnd
      //
      this.textEnd.Location = new Point(150, 164);
      this.textEnd.Name = "textEnd";
      this.textEnd.Size = new Size(120, 20);
      //
      // label4
      //
      this.label4.Location = new Point(12, 193);
      this.label4.Size = new Size(130, 20);
      this.label4.Text = "SNMP collect (ms)";
      //
      // textInterval
      //
      this.textInterval.Location = new Point(150, 190);
      this.textInterval.Name = "textInterval";
      this.textInterval.Size = new Size(120, 20);
      //
      // buttonOK
      //
      this.buttonOK.Location = new Point(114, 225);
      this.buttonOK.Name = "buttonOK";
      this.buttonOK.Text = "OK";
      this.buttonOK.Click += new EventHandler(this.OKClick);
      //
      // buttonCancel
      //
      this.buttonCancel.DialogResult = DialogResult.Cancel;
      this.buttonCancel.Location = new Point(195, 225);
      this.buttonCancel.Text = "Cancel";
      //
      // Options
      //
      this.AcceptButton = this.buttonOK;
      this.CancelButton = this.buttonCancel;
      this.ClientSize = new Size(284, 260);
      this.Controls.Add(this.checkShowAll);
      this.Controls.Add(this.checkSortName);
      this.Controls.Add(this.checkManual);
      this.Controls.Add(this.checkLines);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.textCommunity);
      this.Controls.Add(this.label2);
      this.Controls.Add(this.textStart);
      this.Controls.Add(this.label3);
      this.Controls.Add(this.textEnd);
      this.Controls.Add(this.label4);
      this.Controls.Add(this.textInterval);
      this.Controls.Add(this.buttonOK);
      this.Controls.Add(this.buttonCancel);
      this.FormBorderStyle = FormBorderStyle.FixedDialog;
      this.Name = "Options";
      this.Text = "Options";
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    private void OKClick(object sender, EventArgs e) {
      IPAddress start, end;
      int interval;
      if (!IPAddress.TryParse(textStart.Text.Trim(), out start) || !IPAddress.TryParse(textEnd.Text.Trim(), out end)) {
        MessageBox.Show("The discovery range takes two IP addresses.", Text);
        return;
      }
      // Zero, negative values and anything int.TryParse rejects, such as "soon", are refused.
      if (!int.TryParse(textInterval.Text.Trim(), out interval) || interval <= 0) {
        MessageBox.Show("The SNMP collect interval takes a number of milliseconds.", Text);
        return;
      }
      NMS.showall = checkShowAll.Checked;
      NMS.sortname = checkSortName.Checked;
      NMS.manual = checkManual.Checked;
      NMS.lines = checkLines.Checked;
      // The community is stored as typed, without trimming, and may be empty.
      NMS.community = textCommunity.Text;
      // Only a changed range resets discoveryNext; pressing OK with the same two addresses leaves
      // a running discovery where it was.
      if (!start.Equals(NMS.Discovery.discoveryStart) || !end.Equals(NMS.Discovery.discoveryEnd)) {
        NMS.Discovery.discoveryStart = start;
        NMS.Discovery.discoveryEnd = end;
        NMS.Discovery.discoveryNext = end; // the new range is pinged at the next Discovery
      }
      NMS.SNMPCollectInterval = interval;
      // Runs after SNMPCollectInterval is stored; DialogTests expects the collect timer's interval
      // to equal the value typed.
      NMS.SNMPCollect.ChangeTimer();
      NMS.deviceChanged = true;
      Close();
    }
  }
}
