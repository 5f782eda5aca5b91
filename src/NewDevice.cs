/*
 * Reads an IPv4 address from the text box and adds it through NMS.device.addDevice, closing only
 * when a new device was added.
 */
namespace nms {
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;

  //
  // Action > New device ...: adds the device at the address typed in.
  //
  public class NewDevice : Form {
    private Label label1;
    private TextBox textAddress;
    private Button buttonOK;
    private Button buttonCancel;

    public NewDevice() {
      InitializeComponent();
    }

    private void InitializeComponent() {
      this.label1 = new Label();
      this.textAddress = new TextBox();
      this.buttonOK = new Button();
      this.buttonCancel = new Button();
      this.SuspendLayout();
      //
      // label1
      //
      this.label1.Location = new Point(12, 15);
      this.label1.Size = new Size(70, 20);
      this.label1.Text = "IP address";
      //
      // textAddress
      //
      this.textAddress.Location = new Point(88, 12);
      this.textAddress.Name = "textAddress";
      this.textAddress.Size = new Size(150, 20);
      //
      // buttonOK
      //
      this.buttonOK.Location = new Point(82, 45);
      this.buttonOK.Name = "buttonOK";
      this.buttonOK.Text = "OK";
      this.buttonOK.Click += new EventHandler(this.OKClick);
      //
      // buttonCancel
      //
      this.buttonCancel.DialogResult = DialogResult.Cancel;
      this.buttonCancel.Location = new Point(163, 45);
      this.buttonCancel.Text = "Cancel";
      //
      // NewDevice
      //
      this.AcceptButton = this.buttonOK;
      this.CancelButton = this.buttonCancel;
      this.ClientSize = new Size(250, 80);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.textAddress);
      this.Controls.Add(this.buttonOK);
      this.Controls.Add(this.buttonCancel);
      this.FormBorderStyle = FormBorderStyle.FixedDialog;
      this.Name = "NewDevice";
      this.Text = "New device";
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    private void OKClick(object sender, EventArgs e) {
      IPAddress ip;
      // IPv6 addresses parse but are turned away by the InterNetwork test, as is any text that
      // does not parse.
      if (!IPAddress.TryParse(textAddress.Text.Trim(), out ip) || ip.AddressFamily != AddressFamily.InterNetwork) {
        MessageBox.Show("Not an IP address: " + textAddress.Text, Text);
        return;
      }
      // addDevice returns -1 for an address already known; the dialog then stays open so the
      // address can be changed.
      if (NMS.device.addDevice(ip) == -1) {
        MessageBox.Show(ip.ToString() + " is already known.", Text);
        return;
      }
      Close();
    }
  }
}
