/*
 * Shows a fixed dialog with the program name, the running assembly's version and a one-line
 * summary.
 */
namespace nms {
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Reflection;

  //
  // Help > About ...
  //
  public class AboutBox : Form {
    private Label labelAbout;
    private Button buttonOK;

    public AboutBox() {
      InitializeComponent();
    }

    private void InitializeComponent() {
      this.labelAbout = new Label();
      this.buttonOK = new Button();
      this.SuspendLayout();
      //
      // labelAbout
      //
      this.labelAbout.Location = new Point(12, 12);
      this.labelAbout.Size = new Size(276, 100);
      this.labelAbout.Text = "NMS\r\nVersion " + Assembly.GetExecutingAssembly().GetName().Version + "\r\n\r\n"
        + "Network monitor: finds the hosts of a network, pings them, collects their SNMP traffic and receives their traps.";
      //
      // buttonOK
      //
      this.buttonOK.DialogResult = DialogResult.OK;
      this.buttonOK.Location = new Point(213, 118);
      this.buttonOK.Text = "OK";
      //
      // AboutBox
      //
      this.AcceptButton = this.buttonOK;
      this.ClientSize = new Size(300, 150);
      this.Controls.Add(this.labelAbout);
      this.Controls.Add(this.buttonOK);
      this.FormBorderStyle = FormBorderStyle.FixedDialog;
      this.Name = "AboutBox";
      this.Text = "About NMS";
      this.ResumeLayout(false);
    }
  }
}
