/*
 * Monitors IP devices from a Windows Forms window. Discovery threads ping an address range and add
 * the hosts that answer. SNMP queries fill in names and interfaces, and scan threads ping each
 * interface to mark it up or down. Collector threads store counters and ping times in rrdtool
 * files, which the menus turn into graphs. All workers share the static device and Hub tables and
 * the log, statustext and deviceChanged values; only the form's 200 ms timer moves these onto
 * controls. SNMP traps on UDP port 162 are decoded into log lines. State persists in device.xml,
 * discovery.xml and Event.log.
 */
namespace nms {
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Net.Sockets;
using System.ComponentModel;
using System.Net;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Text;
using System.Threading;
using System.Xml;
using System.Net.NetworkInformation;

  /// <summary>
  /// Main window: it holds the map drawing and the menu handlers, and it nests the static device
  /// tables and worker classes whose static fields it reads directly.
  /// </summary>
  public class NMS : Form {
    /// <summary>
    /// Context menu whose items menu_Popup rebuilds each time it opens, based on the device under
    /// the cursor.
    /// </summary>
    private ContextMenu menu = new ContextMenu();
    /// <summary>
    /// Index of the device last hit by the context menu or a double click. Detail_Click,
    /// Ping_Click, Traffic_Click and the ping and telnet handlers all read it, so it must be set
    /// before any of them runs.
    /// </summary>
    static private int             menudev = 0;
    /// <summary>
    /// Object being dragged in manual layout: -1 for none, a device index below 10000, or 10000
    /// plus a hub index. The device array has 1000 entries, so the two ranges cannot overlap.
    /// </summary>
    static private int             movedev = -1;
    /// <summary>
    /// Offset between the cursor and the dragged object's corner at mouse down, kept so the object
    /// does not jump to the cursor while it moves.
    /// </summary>
    static private int               xmove = 0;
    static private int               ymove = 0;
    
    private UdpClient                            udpclient;
    /// <summary>
    /// Width and height of one map cell in pixels. Icons are centred 45 pixels (half of xsize) from
    /// the cell's left edge, and labels sit in the lower part of the 50 pixel height.
    /// </summary>
    private const int                                xsize = 90;
    private const int                                ysize = 50;
    /// <summary>
    /// Upper bound, in characters, on the in-memory log; logmsg cuts the oldest text beyond it.
    /// </summary>
    private const int                            LOGSIZE = 60000;
    private const string                         OIDmgmt = "1.3.6.1.2";
    private const string                          OIDmib = "1.3.6.1.2.1";
    private const string                       OIDsystem = "1.3.6.1.2.1.1";
    private const string                   OIDinterfaces = "1.3.6.1.2.1.2";
    private const string                           OIDip = "1.3.6.1.2.1.4";
    /// <summary>
    /// Base of the table that ReceiveCallback, GetSNMPdata and ReCheck walk with getnext, both to
    /// find neighbour addresses and to decide that a device hasCDP.
    /// </summary>
    private const string                   OIDciscoCdpIp = "1.3.6.1.4.1.9.9.23.1.2.1.1.4";
    /// <summary>
    /// Instance OID fetched first in every SNMP session. A string reply (tag 0x04) is taken as
    /// proof that the device answers SNMP at all.
    /// </summary>
    private const string                      OIDsysName = "1.3.6.1.2.1.1.5.0";
    /// <summary>
    /// Right and bottom edge of the drawn content, recomputed on each paint to size the scroll
    /// bars.
    /// </summary>
    static private int                              maxx = 0;
    static private int                              maxy = 0;
    /// <summary>
    /// Global display options, loaded from and saved to device.xml. showall includes hidden
    /// devices, manual switches from the automatic grid to dragged positions, lines draws subnet
    /// links, and sortname orders by name rather than address.
    /// </summary>
    public  static bool showall = false;
    public  static bool   manual = false;
    public  static bool    lines = false;
    public  static bool   sortname = true;
    /// <summary>
    /// Window size and splitter position, restored at startup from device.xml and captured again in
    /// ClosingClick for the next save.
    /// </summary>
    static private Size      clientsize = new Size( 650, 400 );
    static private int          splitter = 100;
    /// <summary>
    /// Milliseconds between SNMP counter collection passes; SNMPCollect.ChangeTimer applies a new
    /// value to the running timer.
    /// </summary>
    public  static int SNMPCollectInterval = 30000;
    /// <summary>
    /// Epoch from which Scan counts the seconds it writes as rrdtool timestamps.
    /// </summary>
    public  static DateTime t1970 = new DateTime( 1970, 1, 1 );
    /// <summary>
    /// SNMP community used by every request; a value in discovery.xml overrides this default.
    /// </summary>
    public  static string community = "public";

    /// <summary>
    /// Maps sort key to device index for everything drawn on the map. MakeDisplayList rebuilds it,
    /// and the key order is the drawing order.
    /// </summary>
    private SortedList<string, int> displaylist = new SortedList<string, int>();

    private IContainer components = null;
    private MenuStrip menuStrip1;
    private SplitContainer splitContainer1;
    private TextBox textBox1;
    private TextBox textStatusBar;
    private ToolStripMenuItem helpToolStripMenuItem;
    private ToolStripMenuItem aboutToolStripMenuItem;
    private ToolStripMenuItem actionToolStripMenuItem;
    private ToolStripMenuItem discoveryToolStripMenuItem;
    private ToolStripMenuItem acknowledgeAlarmsToolStripMenuItem;
    private ToolStripMenuItem newDeviceToolStripMenuItem;
    private VScrollBar vScrollBar1;
    private ToolStripMenuItem optionsToolStripMenuItem;
    private ToolStripMenuItem saveToolStripMenuItem;
    private HScrollBar hScrollBar1;
    private ToolStripMenuItem contentsToolStripMenuItem;
    private ToolStripSeparator toolStripSeparator1;

    //
    // This is the construtor of the form, that is used to 
    // initialize the window and the variables of the program.
    //
    public NMS() {
      // Runs once on the UI thread. The order of the calls below matters, as noted at each step.
      InitializeComponent();

      // Assigning the context menu makes a right click anywhere on the form raise menu_Popup,
      // which fills in the items.
      ContextMenu = menu;
      menu.Popup += new EventHandler( this.menu_Popup );

      vScrollBar1.SmallChange = 10;
      vScrollBar1.LargeChange = 10;
      hScrollBar1.SmallChange = 10;
      hScrollBar1.LargeChange = 10;

      // An empty host name returns the local machine's addresses. Element 0 is only logged, while
      // Discovery receives the first IPv4 entry.
      IPAddress[] myaddr = Dns.GetHostAddresses( "" );

      // The log must be loaded before the first logmsg; otherwise logInit would overwrite the
      // startup message with the file contents.
      logInit();
      logmsg( "Program started " + myaddr[0].ToString() );

      // OID names must exist before traps can arrive, because ReceiveCallback formats OIDs through
      // oidlookup.
      OidInit();

      // create SNMP trap server UdpClient class
      try {
        // Binding to port 162 on all interfaces can throw; in that case traps are not received,
        // and the rest of startup continues.
        IPEndPoint endpoint = new IPEndPoint( IPAddress.Any, 162 );
        udpclient = new UdpClient( endpoint );
        // The state object carries the client and endpoint into ReceiveCallback, which starts the
        // next receive on the same client after each datagram.
        UdpState us = new UdpState();
        us.e = endpoint; 
        us.u = udpclient; 
        udpclient.BeginReceive( new AsyncCallback(ReceiveCallback), us);
      }
      catch ( SocketException e ) {
        logmsg( "Problem opening the socket for SNMP traps. " + e.ToString() );
      }

      // Loading device.xml must come before SetBounds and the splitter assignment, because it
      // restores clientsize and splitter. It must also come before CheckRRDFiles, so FindIP can
      // tell which rrd files still belong to a device.
      device.Init();

      SetBounds( ClientRectangle.Left, ClientRectangle.Top, clientsize.Width, clientsize.Height );
      splitContainer1.SplitterDistance = splitter;

      AlarmInit();

      // Array.Find returns null when the host has no IPv4 address. Discovery uses this value only
      // when discovery.xml does not exist.
      Discovery.Init( Array.Find(myaddr, a => a.AddressFamily == AddressFamily.InterNetwork) );
      // Scan and ReCheck poll until device.max is non-zero, and SNMPCollect ticks return early
      // while it is zero, so these can start with an empty table.
      Scan.Init();
      SNMPCollect.Init();
      ReCheck.Init();
      // Deletes rrd files whose address no longer belongs to a device in the freshly loaded table.
      CheckRRDFiles();
    }

    /// <summary>
    /// Standard disposal. components stays null in this class, so only the base form's resources
    /// are released.
    /// </summary>
    protected override void Dispose(bool disposing) {
      if (disposing && (components != null)) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Builds an Action and Help menu strip over a horizontal split. The top panel is the device
    /// map with its scroll bars and mouse handlers; the bottom panel holds the log box and the
    /// one-line status box.
    /// </summary>
    private void InitializeComponent() {
      this.menuStrip1 = new MenuStrip();
      this.actionToolStripMenuItem = new ToolStripMenuItem();
      this.acknowledgeAlarmsToolStripMenuItem = new ToolStripMenuItem();
      this.discoveryToolStripMenuItem = new ToolStripMenuItem();
      this.newDeviceToolStripMenuItem = new ToolStripMenuItem();
      this.optionsToolStripMenuItem = new ToolStripMenuItem();
      this.saveToolStripMenuItem = new ToolStripMenuItem();
      this.helpToolStripMenuItem = new ToolStripMenuItem();
      this.contentsToolStripMenuItem = new ToolStripMenuItem();
      this.aboutToolStripMenuItem = new ToolStripMenuItem();
      this.splitContainer1 = new SplitContainer();
      this.hScrollBar1 = new HScrollBar();
      this.vScrollBar1 = new VScrollBar();
      this.textStatusBar = new TextBox();
      this.textBox1 = new TextBox();
      this.toolStripSeparator1 = new ToolStripSeparator();
      this.menuStrip1.SuspendLayout();
      this.splitContainer1.Panel1.SuspendLayout();
      this.splitContainer1.Panel2.SuspendLayout();
      this.splitContainer1.SuspendLayout();
      this.SuspendLayout();
      //
      // menuStrip1
      //
      this.menuStrip1.Items.AddRange(new ToolStripItem[] {
        this.actionToolStripMenuItem,
        this.helpToolStripMenuItem });
      this.menuStrip1.Location = new Point(0, 0);
      this.menuStrip1.Name = "menuStrip1";
      this.menuStrip1.Size = new Size(551, 24);
      this.menuStrip1.TabIndex = 0;
      this.menuStrip1.Text = "menuStrip1";
      //
      // actionToolStripMenuItem
      //
      this.actionToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
        this.acknowledgeAlarmsToolStripMenuItem,
        this.discoveryToolStripMenuItem,
        this.newDeviceToolStripMenuItem,
        this.optionsToolStripMenuItem,
        this.saveToolStripMenuItem });
      this.actionToolStripMenuItem.Name = "actionToolStripMenuItem";
      this.actionToolStripMenuItem.Size = new Size(49, 20);
      this.actionToolStripMenuItem.Text = "Action";
      //
      // acknowledgeAlarmsToolStripMenuItem
      //
      this.acknowledgeAlarmsToolStripMenuItem.Name = "acknowledgeAlarmsToolStripMenuItem";
      this.acknowledgeAlarmsToolStripMenuItem.Size = new Size(172, 22);
      this.acknowledgeAlarmsToolStripMenuItem.Text = "Acknowledge Alarms";
      this.acknowledgeAlarmsToolStripMenuItem.Click += new EventHandler(this.AckAlarmClick);
      //
      // discoveryToolStripMenuItem
      //
      this.discoveryToolStripMenuItem.Name = "discoveryToolStripMenuItem";
      this.discoveryToolStripMenuItem.Size = new Size(172, 22);
      this.discoveryToolStripMenuItem.Text = "Discovery";
      this.discoveryToolStripMenuItem.Click += new EventHandler(this.DiscoveryClick);
      //
      // newDeviceToolStripMenuItem
      //
      this.newDeviceToolStripMenuItem.Name = "newDeviceToolStripMenuItem";
      this.newDeviceToolStripMenuItem.Size = new Size(172, 22);
      this.newDeviceToolStripMenuItem.Text = "New device ...";
      this.newDeviceToolStripMenuItem.Click += new EventHandler(this.newDeviceToolStripMenuItem_Click);
      //
      // optionsToolStripMenuItem
      //
      this.optionsToolStripMenuItem.Name = "optionsToolStripMenuItem";
      this.optionsToolStripMenuItem.Size = new Size(172, 22);
      this.optionsToolStripMenuItem.Text = "Options ...";
      this.optionsToolStripMenuItem.Click += new EventHandler(this.Options_click);
      //
      // saveToolStripMenuItem
      //
      this.saveToolStripMenuItem.Name = "saveToolStripMenuItem";
      this.saveToolStripMenuItem.Size = new Size(172, 22);
      this.saveToolStripMenuItem.Text = "Save";
      this.saveToolStripMenuItem.Click += new EventHandler(this.SaveClick);
      //
      // helpToolStripMenuItem
      //
      this.helpToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
        this.contentsToolStripMenuItem,
        this.toolStripSeparator1,
        this.aboutToolStripMenuItem });
      this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
      this.helpToolStripMenuItem.Size = new Size(40, 20);
      this.helpToolStripMenuItem.Text = "Help";
      //
      // contentsToolStripMenuItem
      //
      this.contentsToolStripMenuItem.Name = "contentsToolStripMenuItem";
      this.contentsToolStripMenuItem.Size = new Size(152, 22);
      this.contentsToolStripMenuItem.Text = "Contents ...";
      this.contentsToolStripMenuItem.Click += new EventHandler(this.HelpClick);
      //
      // aboutToolStripMenuItem
      //
      this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
      this.aboutToolStripMenuItem.Size = new Size(152, 22);
      this.aboutToolStripMenuItem.Text = "About ...";
      this.aboutToolStripMenuItem.Click += new EventHandler(this.aboutItemClick);
      //
      // splitContainer1
      //
      this.splitContainer1.Dock = DockStyle.Fill;
      this.splitContainer1.Location = new Point(0, 24);
      this.splitContainer1.Name = "splitContainer1";
      this.splitContainer1.Orientation = Orientation.Horizontal;
      this.splitContainer1.Panel1.Controls.Add(this.hScrollBar1);
      this.splitContainer1.Panel1.Controls.Add(this.vScrollBar1);
      this.splitContainer1.Panel1.MouseDown += new MouseEventHandler(this.MouseDownEvent);
      this.splitContainer1.Panel1.MouseMove += new MouseEventHandler(this.MouseMoveEvent);
      this.splitContainer1.Panel1.MouseCaptureChanged += new EventHandler(this.MouseCapture);
      this.splitContainer1.Panel1.MouseDoubleClick += new MouseEventHandler(this.Panel1_Click);
      this.splitContainer1.Panel1.Paint += new PaintEventHandler(this.splitContainer1_Panel1_Paint);
      this.splitContainer1.Panel2.Controls.Add(this.textStatusBar);
      this.splitContainer1.Panel2.Controls.Add(this.textBox1);
      this.splitContainer1.Size = new Size(551, 295);
      this.splitContainer1.SplitterDistance = 184;
      this.splitContainer1.TabIndex = 3;
      //
      // hScrollBar1
      //
      this.hScrollBar1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      this.hScrollBar1.Location = new Point(0, 166);
      this.hScrollBar1.Name = "hScrollBar1";
      this.hScrollBar1.Size = new Size(534, 18);
      this.hScrollBar1.TabIndex = 1;
      this.hScrollBar1.Scroll += new ScrollEventHandler(this.hScrollBar1_Scroll);
      //
      // vScrollBar1
      //
      this.vScrollBar1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
      this.vScrollBar1.Location = new Point(534, 0);
      this.vScrollBar1.Name = "vScrollBar1";
      this.vScrollBar1.Size = new Size(18, 184);
      this.vScrollBar1.TabIndex = 0;
      this.vScrollBar1.Scroll += new ScrollEventHandler(this.vScrollBar1_Scroll);
      //
      // textStatusBar
      //
      this.textStatusBar.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      this.textStatusBar.Location = new Point(0, 87);
      this.textStatusBar.Name = "textStatusBar";
      this.textStatusBar.ReadOnly = true;
      this.textStatusBar.Size = new Size(552, 20);
      this.textStatusBar.TabIndex = 4;
      //
      // textBox1
      //
      this.textBox1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      this.textBox1.Location = new Point(0, 0);
      this.textBox1.Multiline = true;
      this.textBox1.Name = "textBox1";
      this.textBox1.ReadOnly = true;
      this.textBox1.ScrollBars = ScrollBars.Both;
      this.textBox1.Size = new Size(552, 87);
      this.textBox1.TabIndex = 0;
      //
      // toolStripSeparator1
      //
      this.toolStripSeparator1.Name = "toolStripSeparator1";
      this.toolStripSeparator1.Size = new Size(149, 6);
      //
      // NMS
      //
      this.AutoScaleDimensions = new SizeF(6F, 13F);
      this.AutoScaleMode = AutoScaleMode.Font;
      this.ClientSize = new Size(551, 319);
      this.Controls.Add(this.splitContainer1);
      this.Controls.Add(this.menuStrip1);
      this.MainMenuStrip = this.menuStrip1;
      this.Name = "NMS";
      this.Text = "NMS";
      this.FormClosing += new FormClosingEventHandler(this.ClosingClick);
      this.menuStrip1.ResumeLayout(false);
      this.menuStrip1.PerformLayout();
      this.splitContainer1.Panel1.ResumeLayout(false);
      this.splitContainer1.Panel2.ResumeLayout(false);
      this.splitContainer1.Panel2.PerformLayout();
      this.splitContainer1.ResumeLayout(false);
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    /// <summary>
    /// Saves the window geometry for device.xml, then stops every worker group. device.Close also
    /// flushes pending ping samples and writes device.xml. logSave runs last so that the stop
    /// message reaches Event.log.
    /// </summary>
    private void ClosingClick(object sender, FormClosingEventArgs e) {
      // Fixed adjustments turn the client area back into the size that SetBounds receives at the
      // next start.
      clientsize.Height = ClientRectangle.Height + 33;
      clientsize.Width  = ClientRectangle.Width  + 8;
      splitter =  splitContainer1.SplitterDistance;
      logmsg( "Program stopping." );
      device.Close();
      Discovery.Close();
      Scan.Close();
      SNMPCollect.Close();
      ReCheck.Close();
      if (udpclient != null) udpclient.Close();
      logmsg( "Program stopped." );
      logSave();
    }

    /// <summary>
    /// Repaints the whole map in order: positions and extent, scroll ranges, grid, subnet lines,
    /// hub circles, and finally each device icon with its name.
    /// </summary>
    private void splitContainer1_Panel1_Paint(object sender, PaintEventArgs e) {
      int paneldx = splitContainer1.Panel1.Width;
      int paneldy = splitContainer1.Panel1.Height;
      // Number of grid columns that fit the panel, never less than one; a 650 pixel wide panel
      // gives 7.
      int xinc    = Math.Max(paneldx/xsize, 1);
      hScrollBar1.Visible = manual;

      // In manual mode the extent is the furthest device or hub. Hubs count only when they have
      // three or more members, the same rule that decides whether a hub circle is drawn.
      maxx = 0;
      maxy = 0;
      if (manual) {
        for (int i=0; i<displaylist.Count; i++) {
          int dev = displaylist.Values[i];
          if (!device.devices[dev].deleted) {
            maxx = Math.Max(maxx, device.devices[dev].x + xsize);
            maxy = Math.Max(maxy, device.devices[dev].y + ysize);
          }
        }
        for (int hub=0; hub < Hub.max; hub++) {
          if (Hub.hubs[hub].number >= 3) {
            maxx = Math.Max(maxx, Hub.hubs[hub].x + xsize);
            maxy = Math.Max(maxy, Hub.hubs[hub].y + ysize);
          }
        }
      }
      else {
        // Automatic layout fills the grid row by row in display list order. With 7 columns, the
        // entry at position 9 lands at x = 2*90 = 180, y = 1*50 = 50. Positions are overwritten on
        // every paint, so dragged positions survive only in manual mode.
        for (int i=0; i<displaylist.Count; i++) {
          int dev = displaylist.Values[i];
          if (!device.devices[dev].deleted) {
            device.devices[dev].x = (i % xinc) * xsize;
            device.devices[dev].y = (i / xinc) * ysize;
            maxx = Math.Max(maxx, device.devices[dev].x + xsize);
            maxy = Math.Max(maxy, device.devices[dev].y + ysize);
          }
        }
      }
      
      // The scroll range covers the content beyond the visible panel, plus LargeChange and the 18
      // pixel bar width; Math.Max keeps it non-negative when everything fits. Example: content 500
      // high in a 300 high panel gives 500-300+10+18 = 228.
      vScrollBar1.Maximum = Math.Max( 0, maxy - paneldy + vScrollBar1.LargeChange + 18 );
      hScrollBar1.Maximum = Math.Max( 0, maxx - paneldx + hScrollBar1.LargeChange + 18 );

      int scrollmarkery = vScrollBar1.Value;
      int scrollmarkerx = hScrollBar1.Value;
      
      // The grid's horizontal lines move with the vertical scroll. The vertical lines stay fixed
      // because the horizontal bar is hidden in automatic mode.
      if (!manual) { // grid
        Pen gridpen = new Pen(Color.FromArgb(255,200,200,200));
        for (int y=ysize; y < paneldy + scrollmarkery; y = y + ysize) {
          e.Graphics.DrawLine(gridpen, new Point(0, y - scrollmarkery),  new Point(paneldx, y - scrollmarkery));
        }
        for (int x=xsize; x < paneldx; x = x + xsize) {
          e.Graphics.DrawLine(gridpen, new Point(x, 0), new Point(x, paneldy));
        }
      }

      // Only hubs with more than one member produce lines. A hub of exactly two is drawn as one
      // direct device-to-device line; larger hubs get spokes from the hub point. The +45 and +19
      // offsets hit the centre of the 32 pixel icon drawn at (x+29, y+3).
      if (manual && lines) {
        //
        // subnet lines
        //
        Pen penHub = new Pen(Color.FromArgb(255,64,64,64));
        for(int i=0; i<Hub.max; i++) {
          if (Hub.hubs[i].number > 1) {
            if (Hub.hubs[i].number == 2) {
              // If either endpoint is hidden, the direct line is not drawn.
              if ((!device.devices[Hub.hubs[i].devs[0]].hide) && (!device.devices[Hub.hubs[i].devs[1]].hide)) {
                int x1 = device.devices[Hub.hubs[i].devs[0]].x + 45 - scrollmarkerx;
                int y1 = device.devices[Hub.hubs[i].devs[0]].y + 19 - scrollmarkery;
                int x2 = device.devices[Hub.hubs[i].devs[1]].x + 45 - scrollmarkerx;
                int y2 = device.devices[Hub.hubs[i].devs[1]].y + 19 - scrollmarkery;
                e.Graphics.DrawLine(penHub, new Point(x1, y1), new Point(x2, y2));
              }
            }
            else {
              int xhub = Hub.hubs[i].x + 45 - scrollmarkerx;
              int yhub = Hub.hubs[i].y + 19 - scrollmarkery;
              for(int j=0; j<Hub.hubs[i].number; j++) {
                if (!device.devices[Hub.hubs[i].devs[j]].hide) { // draw subnet links from hub to devices
                  int x = device.devices[Hub.hubs[i].devs[j]].x + 45 - scrollmarkerx;
                  int y = device.devices[Hub.hubs[i].devs[j]].y + 19 - scrollmarkery;
                  e.Graphics.DrawLine(penHub, new Point(xhub, yhub), new Point(x, y));
                }
              }
            }
          }
        }
      }
      //
      // subnet boxes
      //
      if (manual && lines) {
        // Hub circles are 24 pixels wide and centred on the same point the spokes end at: 45-12 on
        // the left and 7+12 = 19 at the middle.
        Pen pen = new Pen(Color.FromArgb(255,0, 0, 0));
        SolidBrush brush = new SolidBrush(Color.FromArgb( 255, 236, 233, 216));
        for(int i=0; i<Hub.max; i++) {
          if (Hub.hubs[i].number >= 3) {
            int x1 = Hub.hubs[i].x + 45 - 12 - scrollmarkerx;
            int y1 = Hub.hubs[i].y +  7 - scrollmarkery;
            e.Graphics.FillEllipse(brush, x1, y1, 24, 24);
            e.Graphics.DrawEllipse(pen, x1, y1, 24, 24);
          }
        }
      }
      //
      // Icons
      //
      Bitmap icons = new Bitmap("icons.bmp", true); // bitmap

      // icons.bmp is a sheet of 32 pixel tiles. The column picks the status image and the row the
      // device type, so every type value needs a row in the file.
      for (int i=0; i<displaylist.Count; i++) {
        int dev = displaylist.Values[i];
        if (!device.devices[dev].deleted) {
          // Horizontal scrolling applies only in manual mode, matching the horizontal bar being
          // hidden in grid mode.
          int x = device.devices[dev].x - (manual ? hScrollBar1.Value : 0);
          int y = device.devices[dev].y - vScrollBar1.Value;
          int icon = 0;
          if (!device.devices[dev].hide) {
            // Interface status 0 means not monitored, 1 up and 3 down. The icon is 0 when nothing
            // is monitored, 1 when no interface is down, 3 when some are down and none are up, and
            // 2 for a mix of up and down. Hidden devices keep icon 0.
            bool  statusok = true, statuswarn = true, statuserror = true;
            for (int i2=0; i2<device.devices[dev].ifNumber; i2++) {
              if (device.devices[dev].ifInf[i2].status != 0) statusok = false;
              if (device.devices[dev].ifInf[i2].status == 3) statuswarn = false;
              if (device.devices[dev].ifInf[i2].status == 1) statuserror = false;
            }
            if (statusok) icon = 0; 
            else if (statuswarn) icon = 1; 
            else if (statuserror) icon = 3; 
            else icon = 2;
          }
          e.Graphics.DrawImage(icons, new Rectangle(x+45-16, y+3, 32, 32), new Rectangle(icon*32, device.devices[dev].type*32, 32, 32), GraphicsUnit.Pixel);
          Font drawFont = new Font("Arial", 8, FontStyle.Regular, GraphicsUnit.Point);
          StringFormat drawFormat = new StringFormat();
          drawFormat.LineAlignment = StringAlignment.Center;
          drawFormat.Alignment = StringAlignment.Center;
          // The name is centred in an 88 by 10 box under the icon and is limited to that box.
          e.Graphics.DrawString(device.devices[dev].sysName, 
            drawFont, Brushes.Black, 
            new RectangleF( x+1, y+38, 88, 10), 
            drawFormat);
        }
      }
    }

    //
    // This function creates a list (displaylist[]) that contains pointers to the 
    // device data sorted by either the IP address or the hostname depending 
    // on the sortname value.
    //
    private void MakeDisplayList() {
      // The list is rebuilt from scratch each time, so its order always reflects the current
      // names, addresses and options.
      displaylist.Clear();
      for (int i=0; i < device.max; i++) {
        if (!device.devices[i].deleted) {
          if (showall==true || device.devices[i].hide==false) {
            // A device whose sysName is still its address string is keyed by address even when
            // sorting by name.
            if (sortname==true && device.devices[i].sysName != device.devices[i].ip.ToString()) {
              // SortedList keys must be unique. A repeated name is stored with a space and the
              // device index appended, e.g. "router 12", and the duplicate is logged.
              if (displaylist.ContainsKey(device.devices[i].sysName)) {
                logmsg( "Duplicate device name " + device.devices[i].sysName );
                displaylist.Add(device.devices[i].sysName + " " + i.ToString(), i);
              }
              else {
                displaylist.Add(device.devices[i].sysName, i);
              }
            }
            else {
              byte[] addr = device.devices[i].ip.GetAddressBytes();
              string a = addr[0].ToString("d3") + "." + addr[1].ToString("d3") + "." + addr[2].ToString("d3") + "." + addr[3].ToString("d3");
              if (displaylist.ContainsKey(a)) {
                logmsg( "Duplicate device address " + a );
                displaylist.Add(a + " " + i.ToString(), i);
              }
              else {
                displaylist.Add(a, i);
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Scrolling only changes the offset that the paint handler reads, so a repaint is all that is
    /// needed.
    /// </summary>
    private void vScrollBar1_Scroll(object sender, ScrollEventArgs e) {
      splitContainer1.Panel1.Refresh();
    }

    private void hScrollBar1_Scroll(object sender, ScrollEventArgs e) {
      splitContainer1.Panel1.Refresh();
    }

    /// <summary>
    /// In manual mode, a left press picks what to drag. The device loop takes the first visible
    /// device whose icon box contains the cursor; the hub loop then checks hubs with three or more
    /// members. A hub hit replaces a device hit because its loop runs second.
    /// </summary>
    private void MouseDownEvent(object sender, MouseEventArgs e) {
      if (manual && (MouseButtons.Left == e.Button)) {
        movedev  = -1;
        // Converts the screen cursor position into map coordinates by subtracting the form
        // position and fixed border offsets and adding the scroll offsets. Every mouse handler
        // uses this same conversion, and it must stay in step with the paint offsets.
        int mousex = Cursor.Position.X - splitContainer1.Parent.Left - 4 + hScrollBar1.Value;
        int mousey = Cursor.Position.Y - splitContainer1.Parent.Top - 54 + vScrollBar1.Value;
        //
        // move device
        //
        for (int i = 0; i < device.max; i++) {
          if (device.devices[i].deleted) continue;
          if (!device.devices[i].hide || showall) {
            // The hit box matches the drawn icon: 32 pixels wide around x+45, and from y+3 to
            // y+35.
            if (  mousex >= device.devices[i].x + 45 - 16 && mousex <= device.devices[i].x + 45 + 16
               && mousey >= device.devices[i].y + 3      && mousey <= device.devices[i].y + 35) {
              movedev = i;
              xmove = mousex - device.devices[movedev].x;
              ymove = mousey - device.devices[movedev].y;
              break;
            }
          }
        }
        //
        // move hub
        //
        for (int i = 0; i < Hub.max; i++) {
          if (Hub.hubs[i].number <= 2) continue;
          if (mousex >= Hub.hubs[i].x + 45 - 16 && mousex <= Hub.hubs[i].x + 45 + 16
             && mousey >= Hub.hubs[i].y + 3      && mousey <= Hub.hubs[i].y + 35) {
            // A hub is stored as 10000 plus its index so movedev can hold either kind of object.
            movedev = i+10000;
            xmove = mousex - Hub.hubs[i].x;
            ymove = mousey - Hub.hubs[i].y;
            break;
          }
        }
      }
    }

    /// <summary>
    /// While a drag is active, sets the object's corner to the cursor position minus the grab
    /// offset and repaints; with movedev at -1 nothing happens.
    /// </summary>
    private void MouseMoveEvent(object sender, MouseEventArgs e) {
      if (movedev != -1) {
        int mousex = Cursor.Position.X - splitContainer1.Parent.Left - 4 + hScrollBar1.Value;
        int mousey = Cursor.Position.Y - splitContainer1.Parent.Top - 54 + vScrollBar1.Value;
        if (movedev < 10000) {
          device.devices[movedev].x = mousex - xmove;
          device.devices[movedev].y = mousey - ymove;
        }
        else {
          Hub.hubs[movedev-10000].x = mousex - xmove;
          Hub.hubs[movedev-10000].y = mousey - ymove;
        }
        splitContainer1.Panel1.Refresh();
      }
    }

    /// <summary>
    /// Runs when the panel loses mouse capture, which ends a drag. It clears movedev and shifts
    /// every listed device and every drawn hub so the smallest x and y become 0; for example, x
    /// positions -40 and 100 become 0 and 140.
    /// </summary>
    private void MouseCapture(object sender, EventArgs e) {
      movedev = -1;
      // Start values above any coordinate the layout produces, so the first real position becomes
      // the minimum.
      int minx = 99999;
      int miny = 99999;
      for (int i=0; i<displaylist.Count; i++) {
        int dev = displaylist.Values[i];
        if (!device.devices[dev].deleted) {
          minx = Math.Min(minx, device.devices[dev].x);
          miny = Math.Min(miny, device.devices[dev].y);
        }
      }
      for (int hub=0; hub < Hub.max; hub++) {
        if (Hub.hubs[hub].number >= 3) {
          minx = Math.Min(minx, Hub.hubs[hub].x);
          miny = Math.Min(miny, Hub.hubs[hub].y);
        }
      }
      for (int i=0; i<displaylist.Count; i++) {
        int dev = displaylist.Values[i];
        if (!device.devices[dev].deleted) {
          device.devices[dev].x = device.devices[dev].x - minx;
          device.devices[dev].y = device.devices[dev].y - miny;
        }
      }
      for (int hub=0; hub < Hub.max; hub++) {
        if (Hub.hubs[hub].number >= 3) {
          Hub.hubs[hub].x = Hub.hubs[hub].x - minx;
          Hub.hubs[hub].y = Hub.hubs[hub].y - miny;
        }
      }
      splitContainer1.Panel1.Refresh();
    }

    /// <summary>
    /// Clears and rebuilds the menu each time it opens; if the cursor is over no device, the menu
    /// stays empty. A hit offers details, ping and telnet, day and month ping graphs, and a day and
    /// a month traffic graph for each interface whose ifAdminStatus is 1.
    /// </summary>
    private void menu_Popup(object sender, EventArgs e) {
      menu.MenuItems.Clear();
      int mousex = Cursor.Position.X - splitContainer1.Parent.Left - 4 + (manual ? hScrollBar1.Value : 0);
      int mousey = Cursor.Position.Y - splitContainer1.Parent.Top - 54 + vScrollBar1.Value;
      MenuItem mi;

      for (int i = 0; i < device.max; i++) {
        if (device.devices[i].deleted) continue;
        if (!device.devices[i].hide || showall) {
          if (  mousex >= device.devices[i].x + 45 - 16 && mousex <= device.devices[i].x + 45 + 16
             && mousey >= device.devices[i].y + 3      && mousey <= device.devices[i].y + 35) {

            menudev = i;
            mi = new MenuItem( "Details", new EventHandler( Detail_Click ) );
            menu.MenuItems.Add( mi );
            mi = new MenuItem( "Ping " + device.devices[menudev].ip.ToString(), new EventHandler(PingCmd_Click) );
            menu.MenuItems.Add( mi );
            mi = new MenuItem( "Telnet " + device.devices[menudev].ip.ToString(), new EventHandler(TelnetCmd_Click) );
            menu.MenuItems.Add( mi );
            // The day and month items share one handler, which tells them apart by the "Day"
            // prefix of the item text.
            mi = new MenuItem( "Day ping delay", new EventHandler( Ping_Click ) );
            menu.MenuItems.Add( mi );
            mi = new MenuItem( "Month ping delay", new EventHandler( Ping_Click ) );
            menu.MenuItems.Add( mi );
            for (int i2 = 0; i2 < device.devices[menudev].ifNumber; i2++) {
              if (device.devices[menudev].ifInf[i2].ifAdminStatus == 1) {
                // The item text carries ifDescr, and Traffic_Click finds the interface by
                // rebuilding and comparing this exact text.
                mi = new MenuItem( "Day traffic " + device.devices[menudev].ifInf[i2].ifDescr, new EventHandler( Traffic_Click ) );
                menu.MenuItems.Add( mi );
              }
            }
            for (int i2 = 0; i2 < device.devices[menudev].ifNumber; i2++) {
              if (device.devices[menudev].ifInf[i2].ifAdminStatus == 1) {
                mi = new MenuItem( "Month traffic " + device.devices[menudev].ifInf[i2].ifDescr, new EventHandler( Traffic_Click ) );
                menu.MenuItems.Add( mi );
              }
            }
            return;
          }
        }
      }
    }

    /// <summary>
    /// Opens a modal DeviceInfo window for menudev, titled with its address.
    /// </summary>
    private void Detail_Click(object sender, EventArgs e) {
      DeviceInfo wf = new DeviceInfo();
      wf.dev = menudev;
      wf.Text = device.devices[menudev].ip.ToString();
      wf.ShowDialog();
    }

    /// <summary>
    /// Shows the ping graph for menudev. Pending samples are written first so the graph includes
    /// them. device.sync is the same lock Scan holds while flushing, so the buffered string is not
    /// written twice.
    /// </summary>
    private void Ping_Click(object sender, EventArgs e) {
      string name = "P" + device.devices[menudev].ip.ToString() + ".rrd";
      
      if (device.devices[menudev].pingdata != "") {
        lock(device.sync) {
          // Creates the file when it is missing: one gauge with 60 second steps and a 120 second
          // heartbeat. One archive keeps the max of 2 steps over 720 rows (24 hours), the other
          // the max of 60 steps over 720 rows (30 days), matching the day and month graphs.
          if (!File.Exists(name)) RRDTool.CallRRDTool("create " + name + " -s 60 DS:Ping:GAUGE:120:0:U RRA:MAX:0.5:2:720 RRA:MAX:0.5:60:720");
          RRDTool.CallRRDTool(device.devices[menudev].pingdata);
          device.devices[menudev].pingdata = "";
        }
      }
      if (File.Exists(name)) {
        MenuItem mi = (MenuItem)sender;
        bool day = mi.Text.StartsWith("Day");
        // Graph images rotate through g0.png to g7.png. The graph form loads the file named by the
        // current graphnumber, so the number must be advanced before the image is written and the
        // form is built.
        RRDTool.graphnumber = ((RRDTool.graphnumber+1) % 8);
        
        // Draws the last 24 hours or 30 days of maximum round-trip time into a 720 by 400 image.
        if (day) RRDTool.CallRRDTool("graph g" + RRDTool.graphnumber + ".png -s end-24h -w 720 -h 400 DEF:Ping=" + name + ":Ping:MAX: LINE2:Ping#00FF00 ");
        else RRDTool.CallRRDTool("graph g" + RRDTool.graphnumber + ".png -s end-30d -w 720 -h 400 DEF:Ping=" + name + ":Ping:MAX: LINE2:Ping#00FF00 ");

        graph wf = new graph();
        wf.dev = menudev;
        wf.title = (day ? "Day Ping Time " : "Month Ping Time ");
        wf.title = wf.title + device.devices[menudev].sysName + " / " + device.devices[menudev].ip.ToString();
        wf.Text = device.devices[menudev].sysName;
        wf.ShowDialog();
      }
    }

    /// <summary>
    /// Works out which interface and period the clicked item refers to by rebuilding each possible
    /// item text. The first interface whose day or month text matches wins, so interfaces sharing
    /// an ifDescr all map to the first of them.
    /// </summary>
    private void Traffic_Click(object sender, EventArgs e) {
      MenuItem mi = (MenuItem)sender;
      int interfacenumber;
      bool day = true;
      for (interfacenumber = 0; interfacenumber < device.devices[menudev].ifNumber; interfacenumber++) {
        if ("Day traffic " + device.devices[menudev].ifInf[interfacenumber].ifDescr == mi.Text) break;
        if ("Month traffic " + device.devices[menudev].ifInf[interfacenumber].ifDescr == mi.Text) {
          day = false;
          break;
        }
      }
      // Counter file for the device. Its InOctets and OutOctets sources are numbered by interface
      // position, as SNMPCollect creates them.
      string name = "S" + device.devices[menudev].ip.ToString() + ".rrd";

      if (File.Exists(name)) {
        RRDTool.graphnumber = ((RRDTool.graphnumber+1) % 8);
        //
        // Build the RRDTool graph
        //
        if (day) {
          // The CDEF multiplies each octet rate by 8 to plot bits per second; inbound is drawn
          // green and outbound red.
          RRDTool.CallRRDTool("graph g" + RRDTool.graphnumber + ".png -s end-24h -w 720 -h 400"
              + " DEF:InOctets=" + name + ":InOctets" + interfacenumber + ":MAX: CDEF:InBits=InOctets,8,* LINE2:InBits#00FF00"
              + " DEF:OutOctets=" + name + ":OutOctets" + interfacenumber + ":MAX: CDEF:OutBits=OutOctets,8,* LINE2:OutBits#FF0000 ");
        }
        else {
          RRDTool.CallRRDTool("graph g" + RRDTool.graphnumber + ".png -s end-30d -w 720 -h 400"
              + " DEF:InOctets=" + name + ":InOctets" + interfacenumber + ":MAX: CDEF:InBits=InOctets,8,* LINE2:InBits#00FF00"
              + " DEF:OutOctets=" + name + ":OutOctets" + interfacenumber + ":MAX: CDEF:OutBits=OutOctets,8,* LINE2:OutBits#FF0000 ");
        }
        graph wf = new graph();
        wf.dev = menudev;
        wf.title = (day ? "Day traffic " : "Month traffic ");
        wf.title = wf.title + device.devices[menudev].sysName + " - " + device.devices[menudev].ifInf[interfacenumber].ifDescr;
        // The interface address is added to the title only when one is stored.
        if (device.devices[menudev].ifInf[interfacenumber].ipAdEntAddr.Length > 1) {
          wf.title = wf.title + " / " + device.devices[menudev].ifInf[interfacenumber].ipAdEntAddr;
        }
        wf.Text = device.devices[menudev].sysName;
        wf.ShowDialog();
      }
    }

    /// <summary>
    /// A double click opens the DeviceInfo window for the device under the cursor, using the same
    /// hit test as the context menu.
    /// </summary>
    private void Panel1_Click(object sender, EventArgs e) {
      int mousex = Cursor.Position.X - splitContainer1.Parent.Left - 4 + (manual ? hScrollBar1.Value : 0);
      int mousey = Cursor.Position.Y - splitContainer1.Parent.Top - 54 + vScrollBar1.Value;
      for (int i = 0; i < device.max; i++) {
        if (device.devices[i].deleted) continue;
        if (!device.devices[i].hide || showall) {
          if (  mousex >= device.devices[i].x + 45 - 16 && mousex <= device.devices[i].x + 45 + 16
             && mousey >= device.devices[i].y + 3      && mousey <= device.devices[i].y + 35) {
            menudev = i;
            DeviceInfo wf = new DeviceInfo();
            wf.dev = menudev;
            wf.Text = device.devices[menudev].ip.ToString();
            wf.ShowDialog();
            return;
          }
        }
      }
    }

    /// <summary>
    /// Asks for a new discovery pass; Discovery.Restart ignores the request while a pass is still
    /// running.
    /// </summary>
    private void DiscoveryClick(object sender, EventArgs e) {
      Discovery.Restart();
    }

    /// <summary>
    /// Acknowledges every interface that is currently down, which silences the alarm for it. It
    /// also clears the flag on all other interfaces, so a later failure sounds the alarm again.
    /// </summary>
    private void AckAlarmClick(object sender, EventArgs e) {
      for (int dev = 0; dev < device.max; dev++) {
        for (int interfacenumber = 0; interfacenumber < device.devices[dev].ifNumber; interfacenumber++) {
          if (device.devices[dev].ifInf[interfacenumber].status == 3) {
            device.devices[dev].ifInf[interfacenumber].alarmack = true;
          }
          else {
            device.devices[dev].ifInf[interfacenumber].alarmack = false;
          }
        }
      }
    }

    private void newDeviceToolStripMenuItem_Click(object sender, EventArgs e) {
      NewDevice wf = new NewDevice();
      wf.ShowDialog();
    }

    private void Options_click(object sender, EventArgs e) {
      Options wf = new Options();
      wf.ShowDialog();
    }

    /// <summary>
    /// Writes discovery.xml, device.xml and Event.log without stopping anything; closing the form
    /// writes the same files again.
    /// </summary>
    private void SaveClick(object sender, EventArgs e) {
      Discovery.Save();
      device.Save();
      logSave();
    }

    /// <summary>
    /// Opens nms.htm from the current working directory, so help is found only when the program
    /// runs from the folder holding that file.
    /// </summary>
    private void HelpClick(object sender, EventArgs e) {
      Help.ShowHelp(this.Parent, "file://" + Environment.CurrentDirectory + "\\nms.htm");
    }

    private void aboutItemClick(object sender, EventArgs e) {
      AboutBox wf = new AboutBox();
      wf.ShowDialog();
    }

    /// <summary>
    /// Deletes rrd files that no longer belong to a known device. Directory.GetFiles returns names
    /// like ".\P10.0.0.5.rrd", so the first two characters are dropped.
    /// </summary>
    private void CheckRRDFiles() {
      string[] fileEntries = Directory.GetFiles(".", "*.rrd");
      foreach(string filename in fileEntries) {
        string fn = filename.Substring(2);
        if (fn.StartsWith("S")) {
          // Counter files whose names contain a dash are removed unconditionally.
          if (fn.IndexOf("-") != -1) {
            logmsg("Deleting " + fn);
            File.Delete(fn);
          }
          else {
            // The address is the text between the leading letter and ".rrd"; S10.0.0.5.rrd gives
            // 10.0.0.5.
            if (device.FindIP(IPAddress.Parse(fn.Substring(1,fn.IndexOf(".rrd")-1))) == -1) {
              logmsg("Deleting " + fn);
              File.Delete(fn);
            }
          }
        }
        else if (fn.StartsWith("P")) {
          // LastIndexOf finds the dot before "rrd", so P10.0.0.5.rrd also yields 10.0.0.5.
          int index = fn.LastIndexOf('.');
          if (device.FindIP(IPAddress.Parse(fn.Substring(1,index-1))) == -1) {
            logmsg("Deleting " + fn);
            File.Delete(fn);
          }
        }
      }
    }

    /// <summary>
    /// Starts a continuous ping (-t) in its own console window; the process is not tracked
    /// afterwards.
    /// </summary>
    private void PingCmd_Click(object sender, EventArgs e) {
      Process a = new Process();
      a.StartInfo.FileName = "Ping.exe";
      a.StartInfo.CreateNoWindow = false;
      a.StartInfo.Arguments = "-t " + device.devices[menudev].ip.ToString();
      a.Start();
    }

    /// <summary>
    /// Telnet receives only the address, so it connects on its default port.
    /// </summary>
    private void TelnetCmd_Click(object sender, EventArgs e) {
      Process a = new Process();
      a.StartInfo.FileName = "Telnet.exe";
      a.StartInfo.CreateNoWindow = false;
      a.StartInfo.Arguments = device.devices[menudev].ip.ToString();
      a.Start();
    }

    /// <summary>
    /// Names for the generic trap field, indexed by its value 0 to 6.
    /// </summary>
    static private string[] traptype = { "coldStart", "warmStart", "linkDown", "linkUp", "authenticationFailure", "egpNeighborLoss", "enterpriseSpecific" };

    /// <summary>
    /// Handles one trap datagram on a thread pool thread. It decodes the BER fields by stepping
    /// through fixed positions and builds a single log line. It then reacts to the sending device
    /// and starts the next BeginReceive.
    /// </summary>
    public static void ReceiveCallback(IAsyncResult ar) {
      UdpState s = (UdpState)(ar.AsyncState);
      UdpClient u = s.u;
      IPEndPoint e = s.e;
      string msg = "SNMP Trap: ";
      string elementip = "";
      byte[] receiveData = new byte[1];
      try {
        receiveData = u.EndReceive(ar, ref e);
      }
      catch {
        return;
      }
      try {
        int p = 0;
        int number = 0;
        int tlength = 0;
        // If the datagram begins with a sequence tag, its length header is skipped so p points at
        // the version field. The next two steps skip version and community.
        if (receiveData[p] == 0x30) {
          p = p + lengthlength(receiveData, p, ref tlength) + 1;
        }
        // Each skip advances by tag byte, one length byte and the content, i.e. p + length + 2,
        // which holds for lengths under 128.
        p = p + receiveData[p+1] + 2;
        p = p + receiveData[p+1] + 2;
        // Only PDU tags 0xA4 and 0xA7 are decoded. Anything else is logged with its tag value, and
        // the datagram is dropped after receiving is re-armed.
        if (receiveData[p] == 0xa4 || receiveData[p] == 0xa7) p = p + lengthlength( receiveData, p, ref tlength) + 1;
        else {
          msg = msg + "Unknown event " + receiveData[p];
          logmsg(msg);
          u.BeginReceive(new AsyncCallback(ReceiveCallback), s);
          return;
        }
        // Skips the enterprise OID. The 0x40 field that follows is the four-byte agent address,
        // which becomes elementip.
        p = p + receiveData[p+1] + 2;
        if (receiveData[p] == 0x40) {
          elementip  = receiveData[p+2].ToString() + "." + receiveData[p+3].ToString() + "." + receiveData[p+4].ToString() + "." + receiveData[p+5].ToString();
          msg = msg + elementip + ", ";
          p = p + receiveData[p+1] + 2;
        }
        // The generic trap value indexes traptype; a value above 6 throws and ends in the hex dump
        // below.
        msg = msg + traptype[receiveData[p+2]] + ":";
        p = p + receiveData[p+1] + 2;
      
        // Reads the specific trap code, then skips the time stamp that follows it.
        p = ans_int(receiveData, p, ref number);
        msg = msg + number + ", ";
        p = p + receiveData[p+1] + 2;
      
        // Walks the variable bindings to the end of the datagram. Sequence headers are stepped
        // into rather than over, so their contents get printed; each known value type appends its
        // text and moves p past itself.
        while (p < receiveData.Length) {
          if (receiveData[p] == 0x30) {
            if (receiveData[p+1] > 127) {
              p = p + lengthlength(receiveData, p, ref tlength) + 1;
            }
            else {
              p = p + 2;
            }
          }
          else if (receiveData[p] == 0x40) {
            elementip  = receiveData[p+2].ToString() + "." + receiveData[p+3].ToString() + "." + receiveData[p+4].ToString() + "." + receiveData[p+5].ToString();
            msg = msg + elementip + ", ";
            p = p + receiveData[p+1] + 2;
          }
          else if (receiveData[p] == 0x04) {
            // Octet strings may use long-form lengths. A length that runs past the datagram
            // throws, and non-printable bytes are shown as '?'.
            int index = lengthlength(receiveData, p, ref tlength);
            if (tlength < 0 || tlength > receiveData.Length - (p + index + 1)) {
              throw new IndexOutOfRangeException();
            }
            for (int i=0; i<tlength; i++) {
              int ch = receiveData[p+i+index+1];
              msg = msg + (char)(((ch >= 0x20) && (ch < 0x7F)) ? ch : '?');
            } 
            msg = msg + ", ";
            p = p + index + tlength + 1;
          }
          else if (receiveData[p] == 0x02 || receiveData[p] == 0x41 || receiveData[p] == 0x42 || receiveData[p] == 0x47) {
            // Tags 0x02, 0x41, 0x42 and 0x47 are all read by ans_int as unsigned big-endian
            // integers.
            p = ans_int(receiveData, p, ref number);
            msg = msg + number + ", ";
          }
          else if (receiveData[p] == 0x43) {
            // Time tick values (0x43) are divided by 100 before logging; 12345 is logged as 123.
            number = 0;
            for (int i=0; i < receiveData[p+1]; i++) {
              number = number * 256 + (receiveData[p+i+2] & 0xFF);
            }
            msg = msg + (number/100) + ", ";
            p = p + receiveData[p+1] + 2;
          }
          else if (receiveData[p] == 0x06) {
            // Rebuilds the OID from base-128 bytes. A byte with the top bit set adds seven bits to
            // tk, and a byte below 0x80 ends a component; a leading 0x2B stands for "1.3".
            // Example: 0x2B 06 01 04 01 81 08 gives 1.3.6.1.4.1.136.
            if (receiveData[p+1] != 0) {
              msg = msg + "[";
              int tk = 0;
              string oid = "";
              for (int i=0; i<receiveData[p+1]; i++) {
                if (i==0 && receiveData[p+2] == 0x2b) {
                  oid = oid + "1.3";
                  tk = 0;
                }
                else if (receiveData[p+i+2] < 0x80) {
                  tk = (tk << 7) + receiveData[p+i+2];
                  oid = oid + "." + tk;
                  tk = 0;
                }
                else {
                  tk = (tk << 7) + (receiveData[p+i+2] & 0x7F);
                }
              }
              // The decoded OID is shown with its longest known prefix replaced by a name.
              msg = msg + oidlookup(oid) + "]";
            }
            p = p + receiveData[p+1] + 2;
          }
          else {
            // Unknown tags are printed as '?' plus the tag number and skipped using their one-byte
            // length.
            msg = msg + "?" + receiveData[p] + ", ";
            p = p + receiveData[p+1] + 2;
          }
        }
        // Acts on the sender. An unknown agent address is added as a new device. A known one is
        // queued for an immediate ping check, and so is every neighbour found in its OIDciscoCdpIp
        // table that is already a device.
        if (elementip.Length != 0) {
          int dev = device.FindIP(IPAddress.Parse(elementip));
          if (dev == -1) {
            device.addDevice(IPAddress.Parse(elementip));
          }
          else {
            lock (Scan.sync) Scan.q.Enqueue(dev);
            msg = msg + device.devices[dev].sysName;
            SNMP snmp = new SNMP();
            snmp.Open(elementip, community);
            snmp.snmpMib = OIDciscoCdpIp;
            while (true) {
              // The walk continues while getnext returns a string, still under the table prefix,
              // that holds a four-byte address; any other reply ends it.
              if (snmp.get("getnext") == 0x04 && snmp.snmpMib.Length >= OIDciscoCdpIp.Length && snmp.snmpMib.Substring(0,OIDciscoCdpIp.Length) == OIDciscoCdpIp && snmp.snmpIp.Length > 0) {
                int neighbor = device.FindIP(IPAddress.Parse(snmp.snmpIp));
                if (neighbor >= 0) {
                  lock (Scan.sync) Scan.q.Enqueue(neighbor);
                }
              }
              else break;
            }
            snmp.Close();
          }
        }
      }
      catch {
        // On any decoding failure the whole datagram is appended in hex, so it can be examined
        // from the log.
        char[] hexch = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };
        msg = msg + " *** decode error: ";
        for (int i=0; i<receiveData.GetLength(0); i++) {
          msg = msg + hexch[receiveData[i] >> 4];
          msg = msg + hexch[receiveData[i] & 0x0f];
        }
      }
      logmsg(msg);

      u.BeginReceive(new AsyncCallback(ReceiveCallback), s);
    }

    /// <summary>
    /// Known OID prefixes and their display names, used by oidlookup.
    /// </summary>
    private static Dictionary<string, string> OidList = new Dictionary<string, string>();

    /// <summary>
    /// Called once from the constructor. Dictionary.Add throws on a repeated key, so each prefix
    /// may appear only once and a second call would fail.
    /// </summary>
    private static void OidInit() {
      OidList.Add( "1.3.6.1", "internet" );
      OidList.Add( OIDmgmt, "mgmt" );
      OidList.Add( OIDmib, "mib-2" );
      OidList.Add( OIDsystem, "system" );
      OidList.Add( "1.3.6.1.2.1.1.3.0", "sysUpTimeInstance" );
      OidList.Add( OIDinterfaces, "interfaces" );
      OidList.Add( "1.3.6.1.2.1.2.2.1.1", "ifIndex" );
      OidList.Add( "1.3.6.1.2.1.2.2.1.3", "ifType" );
      OidList.Add( "1.3.6.1.2.1.2.2.1.2", "ifDesc" );
      OidList.Add( "1.3.6.1.2.1.6.13.1.1", "tcpConnState" );
      OidList.Add( "1.3.6.1.4", "private" );
      OidList.Add( "1.3.6.1.4.1", "enterprises" );
      OidList.Add( "1.3.6.1.4.1.9", "Cisco" );
      OidList.Add( "1.3.6.1.4.1.9.2", "Cisco.local" );
      OidList.Add( "1.3.6.1.4.1.9.2.1", "Cisco.localcpu" );
      OidList.Add( "1.3.6.1.4.1.9.2.1.2.0", "Cisco.whyReload" );
      OidList.Add( "1.3.6.1.4.1.9.2.2", "Cisco.localInterfaces" );
      OidList.Add( "1.3.6.1.4.1.9.2.2.1.1.20", "Cisco.locIfReason" );
      OidList.Add( "1.3.6.1.4.1.9.2.6", "Cisco.localtcpConnection" );
      OidList.Add( "1.3.6.1.4.1.9.2.6.1.1", "Cisco.ltcpConnEntry" );
      OidList.Add( "1.3.6.1.4.1.9.2.6.1.1.1", "Cisco.loctcpConnInBytes" );
      OidList.Add( "1.3.6.1.4.1.9.2.6.1.1.2", "Cisco.loctcpConnOutBytes" );
      OidList.Add( "1.3.6.1.4.1.9.2.6.1.1.5", "Cisco.loctcpConnElapsed" );
      OidList.Add( "1.3.6.1.4.1.9.2.9", "Cisco.localTerminalService" );
      OidList.Add( "1.3.6.1.4.1.9.2.9.2.1", "Cisco.ltsLineEntry" );
      OidList.Add( "1.3.6.1.4.1.9.2.9.3.1.1", "Cisco.tslineSesType" );
      OidList.Add( "1.3.6.1.4.1.9.2.9.2.1.18", "Cisco.tsLineUser" );
      OidList.Add( "1.3.6.1.4.1.9.9", "Cisco.Mgmt" );
      OidList.Add( "1.3.6.1.4.1.9.9.43", "Cisco.ConfigManMIB" );
      OidList.Add( "1.3.6.1.4.1.9.9.43.1.1.6.1.3", "Cisco.ccmHistoryEventCommandSource" );
      OidList.Add( "1.3.6.1.4.1.9.9.43.1.1.6.1.4", "Cisco.ccmHistoryEventConfigSource" );
      OidList.Add( "1.3.6.1.4.1.9.9.43.1.1.6.1.5", "Cisco.ccmHistoryEventConfigDestination" );
      OidList.Add( "1.3.6.1.4.1.318", "Apc" );
      OidList.Add( "1.3.6.1.4.1.343", "Intel" );
      OidList.Add( "1.3.6.1.4.1.674", "Dell" );
      OidList.Add( "1.3.6.1.4.1.674.10892", "Dell.Server" );
      OidList.Add( "1.3.6.1.4.1.674.10892.1", "Dell.Baseboard" );
      OidList.Add( "1.3.6.1.4.1.674.10892.1.5000", "Dell.Baseboard.Alert" );
      OidList.Add( "1.3.6.1.4.1.674.10892.1.5000.10", "Dell.Baseboard.AlertVar" );
      OidList.Add( "1.3.6.1.4.1.674.10893", "Dell.Storage" );
      OidList.Add( "1.3.6.1.4.1.674.10893.1", "Dell.Array" );
      OidList.Add( "1.3.6.1.4.1.674.10893.1.20", "Dell.Array.Mgmt" );
      OidList.Add( "1.3.6.1.4.1.674.10893.1.20.200", "Dell.Array.Event" );
      OidList.Add( "1.3.6.1.4.1.683", "ESI" );
      OidList.Add( "1.3.6.1.4.1.683.6", "ESI.printServers" );
      OidList.Add( "1.3.6.1.4.1.3183", "Pet" );
      OidList.Add( "1.3.6.1.4.1.4413", "Broadcom" );
    }

    /// <summary>
    /// Finds the longest known prefix by cutting one component at a time from the right, then
    /// returns its name followed by the remainder; 1.3.6.1.2.1.2.2.1.1.5 gives ifIndex.5.
    /// </summary>
    private static string oidlookup(string oid) {
      string lookup = oid;
      string value = "";
      while (lookup.Length >= 0) {
        if (OidList.TryGetValue(lookup, out value)) {
          return value + oid.Substring(lookup.Length);
        }
        // When no dot is left the loop stops, and the OID is returned unchanged.
        int index = lookup.LastIndexOf('.');
        if (index == -1) break;
        lookup = lookup.Substring(0, index);
      }
      return oid;
    }
 
    /// <summary>
    /// Reads an integer element (tag 0x02, 0x41, 0x42 or 0x47) at position i as unsigned big-endian
    /// bytes with a one-byte length, and returns the position after it. Any other tag sets m to -1
    /// and advances only one byte.
    /// </summary>
    private static int ans_int(byte[] packet, int i, ref int m) {
      if (packet[i]==0x02 || packet[i]==0x41 || packet[i]==0x42 || packet[i]==0x47) {
        m = 0;
        for (int j=0; j<packet[i+1]; j++) {
          m = m * 256 + (packet[i+j+2] & 0xFF);
        }
        return i + packet[i+1] + 2;
      }
      m = -1;
      return i + 1;
    }

    /// <summary>
    /// Decodes the BER length after the tag at p into m and returns how many bytes the length used,
    /// so p + result + 1 is the first content byte. Short form 0x05 returns 1 with m = 5; long form
    /// 0x82 0x01 0x2C returns 3 with m = 300.
    /// </summary>
    private static int lengthlength(byte[] packet, int p, ref int m) {
      int size;
      if ((packet[p+1] & 0x80) == 0x80) {
        size = (packet[p+1] & 0x7f) + 1;
        m = 0;
        for (int k = 2; k < size + 1; k++) {
          m = (m << 8) + packet[p + k];
        }
      }
      else {
        size = 1;
        m = packet[p+1];
      }
      return size;
    }

    //
    // This function adds a string to the log window and saves
    // it (in memory) in the logdata variable.
    //
    private static string              statustext = "";
    /// <summary>
    /// Newest-first log text, shared by all threads under logsync. logchanged tells the UI timer to
    /// copy it into the log box.
    /// </summary>
    private static string              logdata = "";
    private static bool                logchanged = false;
    /// <summary>
    /// Any thread sets this when devices or their status change. The UI timer answers by rebuilding
    /// the display list and repainting, then clears it.
    /// </summary>
    public  static bool                deviceChanged = false;
    /// <summary>
    /// Windows Forms timers tick on the UI thread, which is why all control updates are routed
    /// through them.
    /// </summary>
    private System.Windows.Forms.Timer logtimer = new System.Windows.Forms.Timer();
    private System.Windows.Forms.Timer Alarmtimer = new System.Windows.Forms.Timer();

    private static Object logsync = new Object();

    /// <summary>
    /// Prepends a time-stamped line and trims the text to LOGSIZE, dropping the oldest lines. It
    /// only touches the string, never the text box, so worker threads can call it.
    /// </summary>
    public static void logmsg(string msg) {
      lock (logsync) {
        logdata = DateTime.Now.ToLocalTime() + ": " + msg + "\r\n" + logdata;
        if (logdata.Length > LOGSIZE) {
          logdata = logdata.Substring(0, LOGSIZE);
        }
        logchanged = true;
      }
    }

    /// <summary>
    /// Sound file loaded from the working directory and played by Alarmtimer_Tick.
    /// </summary>
    System.Media.SoundPlayer AlarmSound = new System.Media.SoundPlayer("alarm.wav");

    private void AlarmInit() {
      Alarmtimer.Interval = 4000;
      Alarmtimer.Tick += new EventHandler(Alarmtimer_Tick);
      Alarmtimer.Start();
    }

    /// <summary>
    /// Every 4 seconds, plays the alarm if any visible device without noAlarm has an interface that
    /// is down (status 3) and unacknowledged. The break leaves only the interface loop; the device
    /// loop runs to its end.
    /// </summary>
    private void Alarmtimer_Tick(Object obj, EventArgs e) {
      bool alarm = false;
      for (int i=0; i < device.max; i++) {
        for (int i2=0; i2 < device.devices[i].ifNumber; i2++) {
          if (device.devices[i].deleted) continue;
          if (device.devices[i].hide) continue;
          if (device.devices[i].noAlarm) continue;
          if ((device.devices[i].ifInf[i2].status == 3) && (device.devices[i].ifInf[i2].alarmack == false)) {
            alarm = true;
            break;
          }
        }
      }
      if (alarm) {
        AlarmSound.Play();
      }
    }

    /// <summary>
    /// Loads the previous Event.log so the log continues across runs, then starts the 200 ms timer
    /// that refreshes the screen.
    /// </summary>
    private void logInit() {
      if (File.Exists("Event.log")) {
        StreamReader sr = new StreamReader("Event.log");
        logdata = sr.ReadToEnd();
        sr.Close();
      }
      logtimer.Interval = 200;
      logtimer.Tick += new EventHandler(logtimer_Tick);
      logtimer.Start();
    }

    /// <summary>
    /// Overwrites Event.log with the current, already trimmed, log text.
    /// </summary>
    private void logSave() {
      StreamWriter sr = new StreamWriter("Event.log");
      sr.Write(logdata);
      sr.Close();
    }

    /// <summary>
    /// The single point where worker results reach the controls. The status line updates on every
    /// tick, the log box only after a change, and the map rebuild and repaint only when
    /// deviceChanged was set.
    /// </summary>
    private void logtimer_Tick(Object obj, EventArgs e) {
      textStatusBar.Text = statustext;
      if (logchanged) {
        textBox1.Text = logdata;
        logchanged = false;
      }
      if (deviceChanged) {
        MakeDisplayList();
        splitContainer1.Panel1.Refresh();
        deviceChanged = false;
      }
    }

    /// <summary>
    /// Groups device interfaces into subnets ("hubs") by network address; hubs and max form a
    /// growing list. An entry whose number is -1 has been merged into another and fails every
    /// member-count test used for drawing and saving.
    /// </summary>
    static public class Hub {
      public static hub[] hubs = new hub[10000];
      public static int max = 0;

      /// <summary>
      /// One subnet. ip is its network address; mask may be empty when no interface reported one.
      /// devs lists member device indices, up to 256 of them, and x,y is the hub point used in
      /// manual layout.
      /// </summary>
      public class hub {
        public string ip = "";
        public string mask = "255.255.255.0";
        public int number;
        public int[] devs = new int[256];
        public int x, y;
      };

      public static void AddConnection(int dev, string ip, string mask)
      {
        if ((ip.Length == 0) || (ip == "127.0.0.1")) {
          return;
        }
        int h; 
        for (h=0; h<max; h++) { // search exist Hub & adds
          if (hubs[h].number >= 0) {
            string mymask = "255.255.255.252";
            if (mask == "") {            
              if (hubs[h].mask != "") {
                mymask = hubs[h].mask;
              }
              else {
                mymask = "255.255.255.252";
              }
            }
            else {
              mymask = mask;
            }
            byte[] byteip = IPAddress.Parse(ip).GetAddressBytes();
            byte[] bytemask = IPAddress.Parse(mymask).GetAddressBytes();
            byteip[0] = (byte)(byteip[0] & bytemask[0]);
            byteip[1] = (byte)(byteip[1] & bytemask[1]);
            byteip[2] = (byte)(byteip[2] & bytemask[2]);
            byteip[3] = (byte)(byteip[3] & bytemask[3]);
            string nw = byteip[0].ToString() + "." + byteip[1].ToString() + "." + byteip[2].ToString() + "." + byteip[3].ToString();
            
            if (nw == hubs[h].ip) {
              // A hub takes its mask from the first interface that reports one, and mergehubs then
              // absorbs maskless hubs inside that network. A differing mask is only logged.
              if (hubs[h].mask=="" && mask!="") {
                hubs[h].mask = mask;
                mergehubs(h, mask);
              }
              else if (mask!="" && mask!=hubs[h].mask) {
                logmsg( "Subnet mask conflict " + device.devices[dev].sysName + " :" + mask + ": :" + hubs[h].mask + ":");
              }
              // A device with several interfaces in one subnet is listed only once.
              bool found = false;
              for (int i=0; i < hubs[h].number; i++) {
                if (dev == hubs[h].devs[i]) {
                  found = true; break;
                }
              }
              if(!found) {
                hubs[h].devs[hubs[h].number] = dev;
                hubs[h].number = hubs[h].number + 1;
              }
              return;
            }
          }
        } 
        // No hub matched, so a new one is created with this network address; a given mask also
        // lets it absorb maskless hubs already in its range.
        string mymask2="255.255.255.252";
        if (mask !="") {
          mymask2=mask;
        }
        byte[] byteip2=IPAddress.Parse(ip).GetAddressBytes();
        byte[] bytemask2=IPAddress.Parse(mymask2).GetAddressBytes();
        byteip2[0] = (byte)(byteip2[0] & bytemask2[0]);
        byteip2[1] = (byte)(byteip2[1] & bytemask2[1]);
        byteip2[2] = (byte)(byteip2[2] & bytemask2[2]);
        byteip2[3] = (byte)(byteip2[3] & bytemask2[3]);
        string nw2=byteip2[0].ToString()+"."+byteip2[1].ToString()+"."+byteip2[2].ToString()+"."+byteip2[3].ToString();
        hubs[max] = new hub();
        hubs[max].ip = nw2;
        hubs[max].mask = mask;
        hubs[max].number = 1;
        hubs[max].devs[0]=dev;
        if (mask!="") mergehubs(max, mask);
        max = max + 1;
      }

      private static void mergehubs(int i, string tmask)
      {
        for(int c=0; c < max; c++) {
          if (i != c && hubs[c].number >= 0 && hubs[c].mask == "") {
            byte[] byteip  = IPAddress.Parse(hubs[c].ip).GetAddressBytes();
            byte[] bytemask  = IPAddress.Parse(tmask).GetAddressBytes();
            byteip[0] = (byte)(byteip[0] & bytemask[0]);
            byteip[1] = (byte)(byteip[1] & bytemask[1]);
            byteip[2] = (byte)(byteip[2] & bytemask[2]);
            byteip[3] = (byte)(byteip[3] & bytemask[3]);
            string nw = byteip[0].ToString() + "." + byteip[1].ToString() + "." + byteip[2].ToString() + "." + byteip[3].ToString();
            if (nw == hubs[i].ip) {     // merge subnets
              for(int j=0; j < hubs[c].number; j++) {
                hubs[i].devs[hubs[i].number] = hubs[c].devs[j];
                hubs[i].number = hubs[i].number + 1;
              }
              hubs[c].number = -1;
            }
          }
        }
      }
    }

    /// <summary>
    /// Static device table used by every thread; devices and max grow through Init and addDevice.
    /// Deletion is only a flag, so indices held by queues, menus and hubs stay valid. sync guards
    /// adding, lookup and ping file flushes.
    /// </summary>
    static public class device {
      public static Object      sync = new Object();
      public static Device[] devices = new Device[1000];
      public static int max = 0;

      /// <summary>
      /// Per-interface data. status is 0 when not monitored, 1 when up and 3 when down. goodbad is
      /// a 0 to 100 ping score that decides transitions. NATaddress, when set, is pinged instead of
      /// ipAdEntAddr and is also matched by FindIP.
      /// </summary>
      public class InterfaceInfo {
        public uint   ifIndex;
        public string ifDescr = "";
        public int    ifType;
        public string ifPhysAddress = "";
        public int    ifAdminStatus;
        public int    ifOperStatus;
        public uint   ifInOctets;
        public uint   ifInErrors;
        public uint   ifOutOctets;
        public uint   ifOutErrors;
        public int    status;
        public bool   alarmack;
        public string ipAdEntAddr = "";
        public string ipAdEntNetMask = "";
        public int    goodbad = 60;
        public string NATaddress = "";
      }

      /// <summary>
      /// type selects the icon row: 0 plain, 2 answered SNMP, 1 also has a neighbour table. x,y are
      /// map coordinates. pingdata accumulates an rrdtool update command for ping samples until it
      /// is flushed.
      /// </summary>
      public class Device {
        public string        sysName = "";
        public string    sysLocation = "";
        public string    sysContact = "";
        public bool          deleted;
        public bool             hide;
        public IPAddress          ip;
        public uint           uptime;
        public int              type;
        public bool       SNMPcheck;
        public bool           hasCDP;
        public int        ifNumber;
        public bool          noAlarm;
        public int x, y;
        public InterfaceInfo[] ifInf;
        public string       pingdata = "";
      }

      /// <summary>
      /// Rebuilds the device and Hub tables from device.xml, reading elements in the exact order
      /// Save writes them. Optional elements (manual, lines, window geometry, noAlarm, Xpos, Ypos,
      /// NATaddress) are read only when the next element has that name. Without the file, nothing
      /// changes.
      /// </summary>
      public static void Init() {
        if (File.Exists("device.xml")) {
          max = 0;
          int i = 0;
          XmlReaderSettings settings = new XmlReaderSettings();
          settings.IgnoreComments = true;
          settings.IgnoreWhitespace = true;
          XmlReader         XmlR     = XmlReader.Create("device.xml", settings);
          XmlR.MoveToContent();
          XmlR.ReadStartElement("Devices");
          // The version is read only to move past the element.
          string version = XmlR.ReadElementContentAsString("Version", "");
          if (XmlR.IsStartElement("Options")) {
            XmlR.ReadStartElement("Options");
            showall = Convert.ToBoolean(XmlR.ReadElementContentAsString("showall", ""));
            sortname = Convert.ToBoolean(XmlR.ReadElementContentAsString("sortname", ""));
            if (XmlR.NodeType == XmlNodeType.Element) {
              if (XmlR.Name == "manual") {
                manual = Convert.ToBoolean(XmlR.ReadElementContentAsString("manual", ""));
              }
            }
            if (XmlR.NodeType == XmlNodeType.Element) {
              if (XmlR.Name == "lines") {
                lines = Convert.ToBoolean(XmlR.ReadElementContentAsString("lines", ""));
              }
            }
            if (XmlR.NodeType == XmlNodeType.Element) {
              if (XmlR.Name == "ClientWidth") {
                clientsize.Width = XmlR.ReadElementContentAsInt("ClientWidth","");
              }
            }
            if (XmlR.NodeType == XmlNodeType.Element) {
              if (XmlR.Name == "ClientHeight") {
                clientsize.Height = XmlR.ReadElementContentAsInt("ClientHeight","");
              }
            }
            if (XmlR.NodeType == XmlNodeType.Element) {
              if (XmlR.Name == "Splitter") {
                splitter = XmlR.ReadElementContentAsInt("Splitter","");
              }
            }
            XmlR.ReadEndElement();
          }
          // Saved hubs come back with position and mask but no members. The AddConnection calls
          // below refill them, so a saved hub keeps its x,y as long as its network still matches.
          Hub.max = 0;
          while (XmlR.NodeType == XmlNodeType.Element) {
            if (XmlR.Name != "Hub")  break;
            Hub.hubs[Hub.max] = new Hub.hub();
            Hub.hubs[Hub.max].ip = XmlR.GetAttribute("ip");
            Hub.hubs[Hub.max].mask = XmlR.GetAttribute("mask");
            Hub.hubs[Hub.max].x = Convert.ToInt16(XmlR.GetAttribute("x"));
            Hub.hubs[Hub.max].y = Convert.ToInt16(XmlR.GetAttribute("y"));
            Hub.hubs[Hub.max].number = 0;
            Hub.max = Hub.max + 1;
            XmlR.ReadStartElement();
          }
          // Max is the count of saved devices, and Save leaves out deleted ones, so indices are
          // renumbered densely on every load.
          max = XmlR.ReadElementContentAsInt("Max","");
          for (i=0; i < max; i++) {
            XmlR.ReadStartElement("Device");
            devices[i] = new Device();
            devices[i].deleted = false;
            devices[i].uptime  = 0;
            devices[i].hide = Convert.ToBoolean(XmlR.ReadElementContentAsString("hide",""));
            devices[i].sysName = XmlR.ReadElementContentAsString("sysName","");
            devices[i].ip = IPAddress.Parse(XmlR.ReadElementString("ip",""));
            devices[i].sysLocation = XmlR.ReadElementContentAsString("sysLocation","");
            devices[i].sysContact = XmlR.ReadElementContentAsString("sysContact","");
            devices[i].type = XmlR.ReadElementContentAsInt("type","");
            devices[i].SNMPcheck = Convert.ToBoolean(XmlR.ReadElementContentAsString("SNMPcheck",""));
            devices[i].hasCDP = Convert.ToBoolean(XmlR.ReadElementContentAsString("hasCDP",""));
            if (XmlR.NodeType == XmlNodeType.Element) {
              if (XmlR.Name == "noAlarm") {
                devices[i].noAlarm = Convert.ToBoolean(XmlR.ReadElementContentAsString("noAlarm",""));
              }
            }
            if (XmlR.NodeType == XmlNodeType.Element) {
              if (XmlR.Name == "Xpos") {
                devices[i].x = XmlR.ReadElementContentAsInt("Xpos","");
              }
            }
            if (XmlR.NodeType == XmlNodeType.Element) {
              if (XmlR.Name == "Ypos") {
                devices[i].y = XmlR.ReadElementContentAsInt("Ypos","");
              }
            }
            devices[i].ifNumber = XmlR.ReadElementContentAsInt("ifNumber","");
            // Interfaces are read only when an Interface element follows; ifNumber entries are
            // then read in order.
            if (XmlR.IsStartElement("Interface")) {
              devices[i].ifInf = new InterfaceInfo[devices[i].ifNumber];
              for(int j=0; j < devices[i].ifNumber; j++) {
                devices[i].ifInf[j] = new InterfaceInfo();
              }
              for(int j=0; j < devices[i].ifNumber; j++) {
                XmlR.ReadStartElement("Interface");
                // Runtime values start fresh: counters at zero, score 60 and no acknowledgement.
                devices[i].ifInf[j].ifOperStatus  =0;
                devices[i].ifInf[j].ifInOctets    =0;
                devices[i].ifInf[j].ifInErrors    =0;
                devices[i].ifInf[j].ifOutOctets   =0;
                devices[i].ifInf[j].ifOutErrors   =0;
                devices[i].ifInf[j].goodbad       =60;
                devices[i].ifInf[j].alarmack      =false;
                devices[i].ifInf[j].ifIndex = (uint)XmlR.ReadElementContentAsInt("ifIndex","");
                devices[i].ifInf[j].ifDescr = XmlR.ReadElementContentAsString("ifDescr","");
                devices[i].ifInf[j].ifType = XmlR.ReadElementContentAsInt("ifType","");
                devices[i].ifInf[j].ifPhysAddress = XmlR.ReadElementContentAsString("ifPhysAddress","");
                devices[i].ifInf[j].ifAdminStatus = XmlR.ReadElementContentAsInt("ifAdminStatus","");
                devices[i].ifInf[j].ipAdEntAddr = XmlR.ReadElementContentAsString("ipAdEntAddr","");
                devices[i].ifInf[j].ipAdEntNetMask = XmlR.ReadElementContentAsString("ipAdEntNetMask","");
                devices[i].ifInf[j].status = XmlR.ReadElementContentAsInt("status", "");
                // Any saved non-zero status, including down, reloads as up. The scan threads then
                // establish the real state, starting from a score of 60.
                if (devices[i].ifInf[j].status != 0) {
                  devices[i].ifInf[j].status = 1;
                }
                if (XmlR.NodeType == XmlNodeType.Element) {
                  if (XmlR.Name == "NATaddress") {
                    devices[i].ifInf[j].NATaddress = XmlR.ReadElementContentAsString();
                  }
                }
                XmlR.ReadEndElement();
                // Each interface joins its subnet as it is read.
                Hub.AddConnection(i, devices[i].ifInf[j].ipAdEntAddr, devices[i].ifInf[j].ipAdEntNetMask);
              }
            }
            XmlR.ReadEndElement();
          }
          XmlR.Close();
          deviceChanged = true;
        }
      }

      /// <summary>
      /// Flushes every device's pending ping samples into its P file, then writes device.xml.
      /// </summary>
      public static void Close() {
        for (int i = 0; i < max; i++ ) {
          if (devices[i].pingdata != "") {
            string name = "P" + devices[i].ip.ToString() + ".rrd";
            lock(sync) {
              if (!File.Exists(name)) RRDTool.CallRRDTool("create " + name + " -s 60 DS:Ping:GAUGE:120:0:U RRA:MAX:0.5:2:720 RRA:MAX:0.5:60:720");
              RRDTool.CallRRDTool(devices[i].pingdata);
              devices[i].pingdata = "";
            }
          }
        }
        Save();
      }

      /// <summary>
      /// Writes the options, every hub with more than two members, and all non-deleted devices to
      /// device.xml, replacing the file. The element order here is the order Init expects.
      /// </summary>
      public static void Save() {
        int i;
        int ndeleted = 0;
        for(i = 0; i < max; i++) {
          if (devices[i].deleted) ndeleted = ndeleted + 1;
        }
        XmlWriterSettings settings = new XmlWriterSettings();
        settings.Indent = true;
        XmlWriter       XmlW     = XmlWriter.Create("device.xml", settings);
        XmlW.WriteStartElement("Devices");
        XmlW.WriteElementString("Version", "1.3");
        XmlW.WriteStartElement("Options");
        XmlW.WriteElementString("showall", showall.ToString());
        XmlW.WriteElementString("sortname", sortname.ToString());
        XmlW.WriteElementString("manual", manual.ToString());
        XmlW.WriteElementString("lines", lines.ToString());
        XmlW.WriteElementString("ClientWidth", clientsize.Width.ToString());
        XmlW.WriteElementString("ClientHeight", clientsize.Height.ToString());
        XmlW.WriteElementString("Splitter", splitter.ToString());
        XmlW.WriteEndElement();
        for(i = 0; i < Hub.max; i++) {
          if (Hub.hubs[i].number > 2) {
            XmlW.WriteStartElement("Hub");
            XmlW.WriteAttributeString("ip", Hub.hubs[i].ip);
            XmlW.WriteAttributeString("mask", Hub.hubs[i].mask);
            XmlW.WriteAttributeString("x", Hub.hubs[i].x.ToString());
            XmlW.WriteAttributeString("y", Hub.hubs[i].y.ToString());
            XmlW.WriteEndElement();
          }
        }
        // Max counts only the devices written below, so it matches the number of Device elements.
        XmlW.WriteElementString("Max", (max-ndeleted).ToString());
        for(i = 0; i < max; i++) {
          if (devices[i].deleted == false) {
            XmlW.WriteStartElement("Device");
            XmlW.WriteElementString("hide", devices[i].hide.ToString());
            XmlW.WriteElementString("sysName", devices[i].sysName);
            XmlW.WriteElementString("ip", devices[i].ip.ToString());
            XmlW.WriteElementString("sysLocation", devices[i].sysLocation);
            XmlW.WriteElementString("sysContact", devices[i].sysContact);
            XmlW.WriteElementString("type", devices[i].type.ToString());
            XmlW.WriteElementString("SNMPcheck", devices[i].SNMPcheck.ToString());
            XmlW.WriteElementString("hasCDP", devices[i].hasCDP.ToString());
            XmlW.WriteElementString("noAlarm", devices[i].noAlarm.ToString());
            XmlW.WriteElementString("Xpos", devices[i].x.ToString());
            XmlW.WriteElementString("Ypos", devices[i].y.ToString());
            XmlW.WriteElementString("ifNumber", devices[i].ifNumber.ToString());
            for(int j=0; j<devices[i].ifNumber; j++) {
              XmlW.WriteStartElement("Interface");
              XmlW.WriteElementString("ifIndex", devices[i].ifInf[j].ifIndex.ToString());
              XmlW.WriteElementString("ifDescr", devices[i].ifInf[j].ifDescr);
              XmlW.WriteElementString("ifType", devices[i].ifInf[j].ifType.ToString());
              XmlW.WriteElementString("ifPhysAddress", devices[i].ifInf[j].ifPhysAddress);
              XmlW.WriteElementString("ifAdminStatus", devices[i].ifInf[j].ifAdminStatus.ToString());
              XmlW.WriteElementString("ipAdEntAddr", devices[i].ifInf[j].ipAdEntAddr);
              XmlW.WriteElementString("ipAdEntNetMask", devices[i].ifInf[j].ipAdEntNetMask);
              XmlW.WriteElementString("status", devices[i].ifInf[j].status.ToString());
              XmlW.WriteElementString("NATaddress", devices[i].ifInf[j].NATaddress);
              XmlW.WriteEndElement();
            }
            XmlW.WriteEndElement();
          }
        }
        XmlW.WriteEndElement();
        XmlW.Close();
      }

      /// <summary>
      /// Adds a device for ip unless an interface of a non-deleted device already has that address;
      /// returns the new index or -1. The slot is claimed with max++ under the lock, before the
      /// slow SNMP query, so concurrent discovery threads get different slots. A device without
      /// SNMP gets one "Unknown" interface carrying the address with status 1, so the scan threads
      /// ping it.
      /// </summary>
      public static int addDevice(IPAddress ip) {
        int ret = -1;
        lock (sync) {
          for (int i = 0; i < max; i++)  {
            if (devices[i].deleted == false) {
              for (int i2 = 0; i2 < devices[i].ifNumber; i2++)  {
                if (devices[i].ifInf[i2].ipAdEntAddr == ip.ToString()) {
                  return -1;
                }
              }
            }
          }
          logmsg( "Discovery host added: " + ip.ToString() );
          //
          // set interface defaults
          //
          devices[max] = new Device();
          devices[max].deleted = false;
          devices[max].hide = false;
          // The address doubles as the initial name, which MakeDisplayList uses to sort unnamed
          // devices by address.
          devices[max].sysName = ip.ToString();
          devices[max].ip = ip;
          devices[max].type = 0;
          devices[max].SNMPcheck = false;
          devices[max].hasCDP = false;
          devices[max].noAlarm = false;
          deviceChanged = true;
          ret = max++;
          if (GetSNMPdata(ip, true, ret) == false) {
            devices[ret].ifInf = new InterfaceInfo[1];
            devices[ret].ifInf[0] = new InterfaceInfo();
            devices[ret].ifInf[0].ifDescr = "Unknown";
            devices[ret].ifInf[0].ifType = 0;
            devices[ret].ifInf[0].ifPhysAddress = "";
            devices[ret].ifInf[0].ifAdminStatus = 0;
            devices[ret].ifInf[0].ifOperStatus = 0;
            devices[ret].ifInf[0].ifInOctets = 0;
            devices[ret].ifInf[0].ifOutOctets = 0;
            devices[ret].ifInf[0].ifInErrors = 0;
            devices[ret].ifInf[0].ifOutErrors = 0;
            devices[ret].ifInf[0].ipAdEntAddr = ip.ToString();
            devices[ret].ifInf[0].ipAdEntNetMask = "";
            devices[ret].ifInf[0].status = 1;
            devices[ret].ifInf[0].goodbad = 60;
            devices[ret].ifInf[0].alarmack = false;
            devices[ret].ifInf[0].NATaddress = "";
            devices[ret].ifNumber = 1;
          }
          // Old ping and counter files for this address are deleted so the new device starts with
          // empty graphs.
          string name = "P" + devices[ret].ip.ToString() + ".rrd";
          if (File.Exists(name)) File.Delete(name);
          name = "S" + devices[ret].ip.ToString() + ".rrd";
          if (File.Exists(name)) File.Delete(name);
          for (int i2 = 0; i2 < devices[ret].ifNumber; i2++)  {
            Hub.AddConnection(ret, devices[ret].ifInf[i2].ipAdEntAddr, devices[ret].ifInf[i2].ipAdEntNetMask);
          }
        }
        deviceChanged = true;
        return ret;
      }

      /// <summary>
      /// Returns the first non-deleted device with an interface whose address or NAT address equals
      /// ip, or -1. devices[].ip itself is not compared.
      /// </summary>
      public static int FindIP(IPAddress ip) {
        lock (sync) {
          for (int i = 0; i < max; i++)  {
            if (devices[i].deleted == false) {
              for (int i2 = 0; i2 < devices[i].ifNumber; i2++)  {
                if (devices[i].ifInf[i2].ipAdEntAddr == ip.ToString()) {
                  return i;
                }
                if (devices[i].ifInf[i2].NATaddress == ip.ToString()) {
                  return i;
                }
              }
            }
          }
        }
        return -1;
      }

      /// <summary>
      /// Queries a device over SNMP and fills devices[dev]; returns false when the name request
      /// gets no string reply. With firsttime, it also sizes the interface array from the interface
      /// count and sets the default type, the name and each interface's starting status. Later
      /// calls refresh values into the existing array.
      /// </summary>
      public static bool GetSNMPdata(IPAddress ip, bool firsttime, int dev) {
        bool ret = false;
        SNMP snmp = new SNMP();
        snmp.Open(ip.ToString(), community);
        snmp.snmpMib = OIDsysName;
        if (snmp.get("get") == 0x04) {
          ret = true;
          devices[dev].SNMPcheck = true;
          if (firsttime) devices[dev].type = 2;
          // The SNMP name replaces the address only if it is non-empty and does not start with a
          // NUL character.
          if (firsttime && snmp.snmpString.Length > 0 && !snmp.snmpString.StartsWith("\0", StringComparison.Ordinal)) devices[dev].sysName = snmp.snmpString;
          snmp.snmpMib = "1.3.6.1.2.1.1.6.0";
          if (snmp.get("get") == 0x04) {
            devices[dev].sysLocation = snmp.snmpString;
          }
          snmp.snmpMib = "1.3.6.1.2.1.1.4.0";
          if (snmp.get("get") == 0x04) {
            devices[dev].sysContact = snmp.snmpString;
          }
          snmp.snmpMib = "1.3.6.1.2.1.1.3.0";
          if (snmp.get("get") == 0x43) {
            devices[dev].uptime = snmp.snmpInt;
          }
          // Later calls keep the stored ifNumber and the existing interface array.
          int numInterfaces = devices[dev].ifNumber;
          if (firsttime) {
            snmp.snmpMib = "1.3.6.1.2.1.2.1.0";
            if (snmp.get("get") == 0x02) {
              numInterfaces = (int)(snmp.snmpInt);
            }
            devices[dev].ifInf = new InterfaceInfo[numInterfaces];
            for(int i=0; i<numInterfaces; i++) {
              devices[dev].ifInf[i] = new InterfaceInfo();
            }
          }
          // Walks the ifIndex column with getnext, storing one index per interface slot in row
          // order; the walk stops at the first reply outside the column.
          snmp.snmpMib = "1.3.6.1.2.1.2.2.1.1";
          int length = snmp.snmpMib.Length;
          for (int i2 = 0; i2 < numInterfaces; i2++) {
              if (snmp.get("getnext") == 0x02 && snmp.snmpMib.Length >= length && snmp.snmpMib.Substring(0,length) == "1.3.6.1.2.1.2.2.1.1") {
                devices[dev].ifInf[i2].ifIndex = snmp.snmpInt;
              }
              else break;
          }
          for (int i2 = 0; i2 < numInterfaces; i2++) {
            // All other interface values are fetched by get with the stored ifIndex appended; for
            // index 5, ifDescr is read from 1.3.6.1.2.1.2.2.1.2.5.
            string ii = devices[dev].ifInf[i2].ifIndex.ToString();
            snmp.snmpMib = "1.3.6.1.2.1.2.2.1.2." + ii;
            if (snmp.get("get") == 0x04) {
              devices[dev].ifInf[i2].ifDescr = snmp.snmpString;
            }
            snmp.snmpMib = "1.3.6.1.2.1.2.2.1.3." + ii;
            if (snmp.get("get") == 0x02) {
              devices[dev].ifInf[i2].ifType = (int)(snmp.snmpInt);
            }
            snmp.snmpMib = "1.3.6.1.2.1.2.2.1.6." + ii;
            if (snmp.get("get") == 0x04) {
              devices[dev].ifInf[i2].ifPhysAddress = snmp.snmpHex;
            }
            snmp.snmpMib = "1.3.6.1.2.1.2.2.1.7." + ii;
            if (snmp.get("get") == 0x02) {
              devices[dev].ifInf[i2].ifAdminStatus = (int)(snmp.snmpInt);
            }
            snmp.snmpMib = "1.3.6.1.2.1.2.2.1.8." + ii;
            if (snmp.get("get") == 0x02) {
              devices[dev].ifInf[i2].ifOperStatus = (int)(snmp.snmpInt);
            }
            snmp.snmpMib = "1.3.6.1.2.1.2.2.1.10." + ii;
            if (snmp.get("get") == 0x41) {
              devices[dev].ifInf[i2].ifInOctets = snmp.snmpInt;
            }
            snmp.snmpMib = "1.3.6.1.2.1.2.2.1.16." + ii;
            if (snmp.get("get") == 0x41) {
              devices[dev].ifInf[i2].ifOutOctets = snmp.snmpInt;
            }
            snmp.snmpMib = "1.3.6.1.2.1.2.2.1.14." + ii;
            if (snmp.get("get") == 0x41) {
              devices[dev].ifInf[i2].ifInErrors = snmp.snmpInt;
            }
            snmp.snmpMib = "1.3.6.1.2.1.2.2.1.20." + ii;
            if (snmp.get("get") == 0x41) {
              devices[dev].ifInf[i2].ifOutErrors = snmp.snmpInt;
            }
            // On the first query, an interface is monitored (status 1) only if its ifAdminStatus
            // is 1.
            if (firsttime)  {
              if (devices[dev].ifInf[i2].ifAdminStatus == 1) {
                devices[dev].ifInf[i2].status = 1;
              }
              else {
                devices[dev].ifInf[i2].status = 0;
              }
              devices[dev].ifInf[i2].goodbad = 60;
              devices[dev].ifInf[i2].alarmack = false;
            }
          }
          // The address table is walked three times, once per column. newindex maps each row to
          // the interface slot whose ifIndex matches, or to slot 0 when none does. The address and
          // mask walks reuse that mapping, relying on all three columns returning rows in the same
          // order.
          int[] newindex = new int[numInterfaces];
          bool aFound = false;
          snmp.snmpMib = "1.3.6.1.2.1.4.20.1.2";
          length = snmp.snmpMib.Length;
          for (int i = 0; i < numInterfaces; i++) {
            if (snmp.get("getnext") == 0x02 && snmp.snmpMib.Length >= length && snmp.snmpMib.Substring(0,length) == "1.3.6.1.2.1.4.20.1.2") {
              newindex[i] = 0;
              for (int j = 0; j < numInterfaces; j++) {
                if (devices[dev].ifInf[j].ifIndex == snmp.snmpInt) {
                  newindex[i] = j;
                  break;
                }
              }
            }
            else break;
          }
          snmp.snmpMib = "1.3.6.1.2.1.4.20.1.1";
          length = snmp.snmpMib.Length;
          for (int i = 0; i < numInterfaces; i++) {
            if (snmp.get("getnext") == 0x40 && snmp.snmpMib.Length >= length && snmp.snmpMib.Substring(0,length) == "1.3.6.1.2.1.4.20.1.1") {
              devices[dev].ifInf[newindex[i]].ipAdEntAddr = snmp.snmpIp;
              aFound = true;
              if (snmp.snmpIp == "127.0.0.1") {
                devices[dev].ifInf[newindex[i]].status = 0;
              }
            }
            else break;
          }
          snmp.snmpMib = "1.3.6.1.2.1.4.20.1.3";
          length = snmp.snmpMib.Length;
          for (int i = 0; i < numInterfaces; i++) {
            if (snmp.get("getnext") == 0x40 && snmp.snmpMib.Length >= length && snmp.snmpMib.Substring(0,length) == "1.3.6.1.2.1.4.20.1.3") {
              devices[dev].ifInf[newindex[i]].ipAdEntNetMask = snmp.snmpIp;
            }
            else break;
          }
          // If the device reported no address, its first interface takes the address it was found
          // by, so it can still be pinged.
          if (!aFound && numInterfaces >= 1) {
            devices[dev].ifInf[0].ipAdEntAddr = devices[dev].ip.ToString();
          }
          if (firsttime) {
            devices[dev].ifNumber = numInterfaces;
          }

          // A string reply under OIDciscoCdpIp sets hasCDP and, on the first query, type 1.
          snmp.snmpMib = OIDciscoCdpIp;
          if (snmp.get("getnext") == 0x04 && snmp.snmpMib.Length >= OIDciscoCdpIp.Length && snmp.snmpMib.Substring(0,OIDciscoCdpIp.Length) == OIDciscoCdpIp) {
            if (firsttime) devices[dev].type = 1;
            devices[dev].hasCDP = true;
          }
        }
        else {
          ret = false;
        }
        snmp.Close();
        return ret;
      }
    }

    /// <summary>
    /// Ping checker. Four threads share a round-robin index over the device table and a priority
    /// queue q. A thread takes a device from q when q is not empty, otherwise the next index. q is
    /// fed by traps and by interfaces whose score sits in the uncertain band, so those are
    /// rechecked ahead of the normal round.
    /// </summary>
    static public class Scan {

      //
      //  Look for dead devices
      //
      private const int MAXTHREADS = 4;
      /// <summary>
      /// Guards q and scanDeviceIndex; other classes take this lock too when they enqueue.
      /// </summary>
      static public Object sync = new Object();
      public static Queue<int> q = new Queue<int>();
      static private Thread[] scanThread = new System.Threading.Thread[MAXTHREADS];
      static private int scanDeviceIndex = 0;

      public static void Init() {
        scanDeviceIndex = 0;
        for(int i=0; i<MAXTHREADS; i++) {
          scanThread[i] = new System.Threading.Thread(new System.Threading.ThreadStart(ScanTask));
          scanThread[i].Name = "Scan" + i;
          scanThread[i].Start();
        }
      }

      /// <summary>
      /// Aborts the threads, then waits until each reports Stopped; the other worker groups close
      /// the same way.
      /// </summary>
      public static void Close() {
        for (int i=0; i<MAXTHREADS; i++) scanThread[i].Abort();
        for (int i = 0; i < MAXTHREADS; i++) {
          while ((scanThread[i].ThreadState & System.Threading.ThreadState.Stopped) == 0) Thread.Sleep(1);
        }
      }

      //
      //  Thread that periodically checks to see if devices are alive and then
      //  determines if any are dead and sets an error condition.  
      //
      public static void ScanTask() {                      
        // Polls every 5 seconds until the first device exists, since the index wraps at
        // device.max.
        do {
          Thread.Sleep(5000);
        } while (device.max == 0);
        Ping ping = new Ping();
        bool qitem = false;
        int i;         
        while(true) {
          try {
            lock (sync) {
              if (q.Count != 0) {
                i = q.Dequeue();
                qitem = true;
              }
              else {
                i = scanDeviceIndex;
                qitem = false;
                scanDeviceIndex++;
                if (scanDeviceIndex >= device.max) scanDeviceIndex = 0;
              }
            }
            // Pings are paced at 800 ms per device and 50 ms per interface. With 4 threads and 100
            // single-interface devices, a full round takes about 100*0.85/4, roughly 21 seconds,
            // plus ping time.
            Thread.Sleep(800);
            if (!device.devices[i].deleted) {
              if (!device.devices[i].hide) {
                for (int j=0; j<device.devices[i].ifNumber; j++) {
                  Thread.Sleep(50);
                  string ip = device.devices[i].ifInf[j].ipAdEntAddr;
                  if (device.devices[i].ifInf[j].NATaddress != "") ip = device.devices[i].ifInf[j].NATaddress;
                  // A monitored interface without any address is switched to not monitored.
                  if (device.devices[i].ifInf[j].status >= 1 && ip == "") device.devices[i].ifInf[j].status = 0;
                  else if (device.devices[i].ifInf[j].status >= 1 && ip != "") {
                    IPAddress pip = IPAddress.Parse(ip);
                    PingReply reply = ping.Send(pip);
                    if (reply.Status == IPStatus.Success) {
                      statustext = "Scan ping OK: " + pip.ToString() + ",  " + reply.RoundtripTime.ToString() + " msec";
                      // Only pings of the device's main address taken in the normal round are
                      // recorded as samples; queued rechecks are not.
                      if (pip.Equals(device.devices[i].ip) && !qitem) {
                        string name = "P" + device.devices[i].ip.ToString() + ".rrd";
                        DateTime gclocknow = DateTime.Now;
                        // A sample is kept only if the clock has not gone back since the last
                        // sample taken by any thread. The text appended is "seconds:milliseconds".
                        if (!(gclocknow < RRDTool.gclock)) {
                          RRDTool.gclock = gclocknow;
                          TimeSpan t = gclocknow.Subtract( t1970 );
                          // 10,000,000 ticks make one second.
                          long seconds = t.Ticks / 10000000;
                          if (device.devices[i].pingdata == "") {
                            device.devices[i].pingdata = "update " + name;
                          }
                          device.devices[i].pingdata = device.devices[i].pingdata + " " + seconds + ":" + reply.RoundtripTime;
                        }
                        // Samples are buffered in the string and written to rrdtool once it
                        // exceeds 300 characters. This happens under device.sync so that
                        // Ping_Click and device.Close do not flush the same data.
                        if (device.devices[i].pingdata.Length > 300) {
                          lock(device.sync) {
                            if (!File.Exists(name)) RRDTool.CallRRDTool("create " + name + " -s 60 DS:Ping:GAUGE:120:0:U RRA:MAX:0.5:2:720 RRA:MAX:0.5:60:720");
                            RRDTool.CallRRDTool(device.devices[i].pingdata);
                            device.devices[i].pingdata = "";
                          }
                        }
                      }
                      // goodbad rises by 1 per success up to 100 and falls by 20 per failure down
                      // to 0. Above 10 the interface counts as up, below 10 as down, and in
                      // between the device is queued again. From 60, failures give 40, 20, 0, and
                      // the third marks it down. Recovering from 0 takes 11 successes, each
                      // re-queued, before status returns to 1.
                      device.devices[i].ifInf[j].goodbad += 1;
                      device.devices[i].ifInf[j].goodbad = Math.Min(device.devices[i].ifInf[j].goodbad,100);
                      if (device.devices[i].ifInf[j].goodbad > 10) {  // Interface is up
                        if (device.devices[i].ifInf[j].status != 1) {
                          device.devices[i].ifInf[j].status = 1;
                          // Coming back up clears the acknowledgement, so the next failure sounds
                          // the alarm again.
                          device.devices[i].ifInf[j].alarmack = false;
                          deviceChanged = true;
                          logmsg( "Interface up " + device.devices[i].sysName + ":" + device.devices[i].ifInf[j].ifDescr + " - " + pip.ToString());
                        }
                      }
                      else lock (sync) q.Enqueue(i);
                    }                    
                    else {
                      statustext = "Scan ping failed: " + pip.ToString() + ", " + reply.Status;
                      device.devices[i].ifInf[j].goodbad -= 20;
                      device.devices[i].ifInf[j].goodbad = Math.Max(device.devices[i].ifInf[j].goodbad,0);
                      if (device.devices[i].ifInf[j].goodbad < 10) {
                        if (device.devices[i].ifInf[j].status == 1) {
                          // Only an interface that was up changes to down; others only lose score.
                          device.devices[i].ifInf[j].status = 3;
                          deviceChanged = true;
                          logmsg( "Interface down " + device.devices[i].sysName + ":" + device.devices[i].ifInf[j].ifDescr + " - " + pip.ToString());
                        }
                      }
                      else lock (sync) q.Enqueue(i);
                    }
                  }
                }
              }
            }
          }
          catch {
            // An exception in one pass is logged, and the loop goes on with the next device.
            logmsg( "Ping scan task exception" );
          }
        }
      }
    }

    /// <summary>
    /// Slow SNMP recheck: two threads share a round-robin index and each takes one device per
    /// minute. For a device with SNMPcheck set, it compares interface MAC addresses with the stored
    /// ones and offers every neighbour table address to addDevice. A device that answers but lacks
    /// SNMPcheck is only logged. SNMPcheck and hasCDP are not changed here.
    /// </summary>
    static public class ReCheck {

      private const int MAXTHREADS = 2;
      static private Object sync = new Object();
      static private Thread[] scanThread = new System.Threading.Thread[MAXTHREADS];
      static private int scanDeviceIndex = 0;

      public static void Init() {
        scanDeviceIndex = 0;
        for(int i=0; i<MAXTHREADS; i++) {
          scanThread[i] = new System.Threading.Thread(new System.Threading.ThreadStart(ScanTask));
          scanThread[i].Name = "ReCheck" + i;
          scanThread[i].Start();
        }
      }

      public static void Close() {
        for (int i=0; i<MAXTHREADS; i++) scanThread[i].Abort();
        for (int i = 0; i < MAXTHREADS; i++) {
          while ((scanThread[i].ThreadState & System.Threading.ThreadState.Stopped) == 0) Thread.Sleep(1);
        }
      }

      public static void ScanTask() {                     
        do {
          // Waits 30 seconds at start and keeps waiting until the table has a device.
          Thread.Sleep(30000);
        } while (device.max == 0);
        int i;
        while(true) {
          lock (sync) {
            i = scanDeviceIndex;
            scanDeviceIndex++;
            if (scanDeviceIndex >= device.max) scanDeviceIndex = 0;
          }
          // With two threads each sleeping a minute per device, 120 devices take about an hour per
          // full pass.
          Thread.Sleep(60000);
          if (!device.devices[i].deleted) {
            if (!device.devices[i].hide) {
              SNMP snmp = new SNMP();
              snmp.Open( device.devices[i].ip.ToString(), community );
              snmp.snmpMib = OIDsysName;
              if (snmp.get("get") == 0x04) {
                if (device.devices[i].SNMPcheck) {
                  for(int c=0; c<device.devices[i].ifNumber; c++) {
                    string ii = device.devices[i].ifInf[c].ifIndex.ToString();
                    snmp.snmpMib = "1.3.6.1.2.1.2.2.1.6." + ii;
                    if (snmp.get("get") == 0x04) {
                      // The first MAC address seen is stored; later differences are only logged.
                      if (device.devices[i].ifInf[c].ifPhysAddress.Length == 0) {
                        device.devices[i].ifInf[c].ifPhysAddress = snmp.snmpHex;
                      }
                      else if (device.devices[i].ifInf[c].ifPhysAddress != snmp.snmpHex) {
                        logmsg(device.devices[i].sysName + " MAC address changed from " + device.devices[i].ifInf[c].ifPhysAddress + " to " + snmp.snmpHex);
                      }
                    }
                  }
                  snmp.snmpMib = OIDciscoCdpIp;
                  bool looking = true;
                  while (true) {
                    if (snmp.get("getnext") == 0x04 && snmp.snmpMib.Length >= OIDciscoCdpIp.Length && snmp.snmpMib.Substring(0,OIDciscoCdpIp.Length) == OIDciscoCdpIp && snmp.snmpIp.Length > 0) {
                      // addDevice ignores addresses already present, so every neighbour can be
                      // offered on every pass.
                      device.addDevice(IPAddress.Parse(snmp.snmpIp));
                      // looking limits the "has CDP" message to once per device visit.
                      if (looking) {
                        if (!device.devices[i].hasCDP) {
                          logmsg("Device changed " + device.devices[i].sysName + " has CDP.");
                          looking = false;
                        }
                      }
                    }
                    else break;
                  }
                }
                else {
                  logmsg("Device changed " + device.devices[i].sysName + " has SNMP.");
                }
              }
              snmp.Close();
            }
          }
        }
      }
    }

    /// <summary>
    /// Address range discovery. Ten threads share discoveryNext under sync and ping each address
    /// once per pass, adding hosts that answer through addDevice. A pass ends when discoveryNext
    /// reaches discoveryEnd, and that last address is not pinged. The semaphore starts with all ten
    /// permits, so a pass runs at startup; Restart and a 23 hour timer release ten more after a
    /// pass finishes.
    /// </summary>
    static public class Discovery {

      private const int MAXTHREADS = 10;
      //
      //  Subnet Discovery
      //
      public  static IPAddress discoveryStart;
      /// <summary>
      /// discoveryNext is the next address to hand out; it equals discoveryEnd exactly when no pass
      /// is running.
      /// </summary>
      public  static IPAddress discoveryEnd;
      public  static IPAddress discoveryNext;
      private static Thread[]  discoveryThread = new System.Threading.Thread[MAXTHREADS];
      /// <summary>
      /// The count is the number of threads allowed to begin taking addresses.
      /// </summary>
      static private Semaphore discoveryWait = new System.Threading.Semaphore(MAXTHREADS,MAXTHREADS);
      static private Object sync = new Object();

      /// <summary>
      /// Windows Forms timer, ticking on the UI thread, used to restart discovery every day.
      /// </summary>
      private static System.Windows.Forms.Timer daytimer = new System.Windows.Forms.Timer();

      public static void Init( IPAddress ip ) {
        if (File.Exists("discovery.xml")) {
          XmlReaderSettings settings = new XmlReaderSettings();
          settings.IgnoreComments = true;
          settings.IgnoreWhitespace = true;
          XmlReader         XmlR     = XmlReader.Create("discovery.xml",settings);
          XmlR.MoveToContent();
          if (XmlR.IsStartElement("Discovery")) {
            XmlR.ReadStartElement("Discovery");
            string version = XmlR.ReadElementContentAsString("Version","");
            if (XmlR.NodeType == XmlNodeType.Element) { // if it is, then read it
              if (XmlR.Name == "Community") {
                community = XmlR.ReadElementContentAsString();
              }
            }
            if (XmlR.IsStartElement("Range")) {
              XmlR.ReadStartElement("Range");
              discoveryStart = IPAddress.Parse(XmlR.ReadElementContentAsString("DiscoveryStart",""));
              discoveryEnd   = IPAddress.Parse(XmlR.ReadElementContentAsString("DiscoveryEnd",""));
              XmlR.ReadEndElement();
            }
            XmlR.ReadEndElement();
          }
          XmlR.Close();          
        }
        else {
          string myip = ip.ToString();
          myip = myip.Substring(0,myip.LastIndexOf('.'));
          discoveryStart = IPAddress.Parse(myip + ".0");
          discoveryEnd = IPAddress.Parse(myip + ".255");
        }
        discoveryNext = discoveryStart;
        for(int i=0; i<MAXTHREADS; i++) {
          discoveryThread[i] = new System.Threading.Thread(new System.Threading.ThreadStart(DiscoveryTask));
          discoveryThread[i].Name = "Discovery" + i;
          discoveryThread[i].Start();
        }
        daytimer.Interval = 82800000;
        daytimer.Tick += new EventHandler(daytimer_Tick);
        daytimer.Start();
      }

      /// <summary>
      /// Writes the community and range to discovery.xml in the layout Init reads.
      /// </summary>
      public static void Save() {
        XmlWriterSettings settings = new XmlWriterSettings();
        settings.Indent = true;
        XmlWriter       XmlW     = XmlWriter.Create("discovery.xml", settings);
        XmlW.WriteStartElement("Discovery");
        XmlW.WriteElementString("Version", "1.1");
        XmlW.WriteElementString("Community", community);
        XmlW.WriteStartElement("Range");
        XmlW.WriteElementString("DiscoveryStart", discoveryStart.ToString());
        XmlW.WriteElementString("DiscoveryEnd", discoveryEnd.ToString());
        XmlW.WriteEndElement();
        XmlW.WriteEndElement();
        XmlW.Close();
      }

      /// <summary>
      /// Saves discovery.xml after aborting the threads and before waiting for them to stop.
      /// </summary>
      public static void Close() {
        for (int i=0; i<MAXTHREADS; i++) discoveryThread[i].Abort();
        Save();
        for (int i = 0; i < MAXTHREADS; i++) {
          while ((discoveryThread[i].ThreadState & System.Threading.ThreadState.Stopped) == 0) Thread.Sleep(1);
        }
      }

      private static void daytimer_Tick(Object obj, EventArgs e) {
        Restart();
      }

      /// <summary>
      /// Starts a new pass only if the last one finished; otherwise the request is ignored without
      /// any message.
      /// </summary>
      public static void Restart() {
        lock (sync) {
          if (discoveryNext.Equals(discoveryEnd)) {
            discoveryNext = discoveryStart;
            discoveryWait.Release( MAXTHREADS );
            logmsg( "Discovery start" );
          }
        }
      }

      /// <summary>
      /// Each loop waits for a permit, takes addresses until the range is used up, then goes back
      /// to waiting. The 1 second sleep per address paces the pings; with ten threads, a /24 takes
      /// about 26 seconds plus ping time.
      /// </summary>
      public static void DiscoveryTask() {                      
        Ping ping = new Ping();
        while (true) {
          discoveryWait.WaitOne();
          while (true) {
            IPAddress dn;
            lock (sync) {
              if (discoveryNext.Equals(discoveryEnd)) break;
              dn = discoveryNext;
              discoveryNext = IncIPAddress(discoveryNext);
            }
            Thread.Sleep(1000);
            try {
              PingReply reply = ping.Send(dn);
              if (reply.Status == IPStatus.Success) {
                // A reply from an address other than the one pinged is logged but not added.
                if (reply.Address.Equals(dn)) {
                  statustext = "Discovery host found: " + dn.ToString();
                  device.addDevice(dn);
                }
                else {
                  logmsg("Discovery ping of " + dn.ToString() + " returned address " + reply.Address.ToString());
                }
              }
              else {
                statustext = "Discovery ping failed: " + dn.ToString();
              }
            }
            catch {
              logmsg( "Discovery task exception" );
            }
          }
        }
      }

      public static IPAddress IncIPAddress(IPAddress x) {
        Byte[] b = x.GetAddressBytes();
        for (int i=3; i>=0; i--) {
          if (b[i] == 255) {
            b[i] = 0;
          }
          else {
            b[i]++;
            break;
          }
        }
        return IPAddress.Parse(b[0].ToString() + "." + b[1].ToString() + "." + b[2].ToString() + "." + b[3].ToString());
      }
    }

    /// <summary>
    /// Minimal SNMPv1 client for one host. Open creates a UDP socket for port 161. Each get sends
    /// one request for snmpMib and, on a decoded reply, replaces snmpMib with the OID from the
    /// reply, which is how getnext walks advance. Results land in snmpInt, snmpString, snmpHex and
    /// snmpIp, and callers check the returned tag before reading them. Close releases the socket.
    /// </summary>
    class SNMP {
      private string            community;
      private Socket            sock;
      private IPEndPoint        iep;
      private EndPoint          ep;
      /// <summary>
      /// Holds the OID to request before get, and the reply's OID after a decoded reply; it must
      /// start with "1.3".
      /// </summary>
      public  string            snmpMib;
      public  string          snmpString;
      public  string             snmpHex;
      public  string              snmpIp;
      public  uint              snmpInt;
      public  string[] statustxt = { "*", "Up", "Down", "Testing", "Unknown", "Dormant", "notPresent", "lowerLayerDown" };
      private char[]  hexch = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'A', 'B', 'C', 'D', 'E', 'F' };
      public void Open(string host, string c) {
        sock = new Socket( AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp );
        // This timeout is replaced by 1000 ms in get.
        sock.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 2000 );
        // IPAddress.Parse requires host to be a literal address, not a name.
        iep = new IPEndPoint(IPAddress.Parse(host), 161);
        ep = iep;
        community = c;
      }
      public void Close() {
        sock.Close();
      }
      /// <summary>
      /// Encodes snmpMib and sends a get (request "get") or a getnext (any other string) up to
      /// three times, then decodes the first variable of the reply. Returns the value's type tag,
      /// -1 when no reply came, or 0 when the reply is not laid out as expected.
      /// </summary>
      public int get(string request) {
        byte[] packet = new byte[1024];
        byte[] oid = new byte[1024];
        int length;
        int communitylen = community.Length; // Community name likely to be 6 chars
        string[] stringoid = snmpMib.Split('.');
        int oidcount = stringoid.Length;
        int opos = 0;
        int moid = oidcount;
        int i2 = 0;
        // Each OID component is written in base 128, most significant group first, with the top
        // bit set on every byte but the last; 200 becomes 0x81 0x48. oidcount grows by the extra
        // bytes, so afterwards it equals the encoded length of all components.
        for (int i=0; i<moid; i++) {
          int number = Convert.ToInt32(stringoid[i]);
          if (number > 2097151) {
            oid[opos++] = Convert.ToByte(0x80 | ((number >> 21) & 0x7F));
            oid[opos++] = Convert.ToByte(0x80 | ((number >> 14) & 0x7F));
            oid[opos++] = Convert.ToByte(0x80 | ((number >>  7) & 0x7F));
            oid[opos++] = Convert.ToByte(number & 0x7F);
            oidcount+=3;
          }
          else if (number > 16383) {
            oid[opos++] = Convert.ToByte(0x80 | ((number >> 14) & 0x7F));
            oid[opos++] = Convert.ToByte(0x80 | ((number >>  7) & 0x7F));
            oid[opos++] = Convert.ToByte(number & 0x7F);
            oidcount+=2;
          }
          else if (number > 127) {
            oid[opos++] = Convert.ToByte(0x80 | ((number >>  7) & 0x7F));
            oid[opos++] = Convert.ToByte(number & 0x7F);
            oidcount+=1;
          }
          else {
            oid[opos++] = Convert.ToByte(number & 0x7F);
          }
        }

        // Every length is written as a single byte, so the request encodes correctly only while
        // the whole message is under 130 bytes. Example with "public" and 1.3.6.1.2.1.1.5.0:
        // oidcount is 9, the OID content is 8 bytes (0x2B plus seven), the total is 29+6+8 = 43
        // bytes, and the outer length is 41.
        length = 29 + communitylen + oidcount - 1; // Community length + oidlength + 29
        packet[i2++] = 0x30;           //      sequence
        packet[i2++] = Convert.ToByte(length-2);
        packet[i2++] = 0x02;           //        INT 1
        packet[i2++] = 0x01;           //        1 byte INT
        packet[i2++] = 0x00;           //        Version SNMPv1
        packet[i2++] = 0x04;           //        Community String         
        packet[i2++] = Convert.ToByte(communitylen);
        byte[] cb = System.Text.Encoding.ASCII.GetBytes( community );
        for (int i=0; i<cb.Length; i++) packet[i2++] = cb[i];
        // Tag 0xA0 asks for the named OID, 0xA1 for the next one after it.
        if (request == "get") packet[i2++] = 0xA0; else packet[i2++] = 0xA1;     //        Get Request
        packet[i2++] = Convert.ToByte(20+oidcount-1);
        packet[i2++] = 0x02;           //          INT 4
        packet[i2++] = 0x04;           //          4 bytes
        packet[i2++] = 0x00;           //          Transaction ID
        packet[i2++] = 0x00;           //          "
        packet[i2++] = 0x00;           //          "
        packet[i2++] = 0x01;           //          "
        packet[i2++] = 0x02;           //          INT 1
        packet[i2++] = 0x01;           //          1 byte INT
        packet[i2++] = 0x00;           //          Error Status No error
        packet[i2++] = 0x02;           //          INT 1
        packet[i2++] = 0x01;           //          1 byte INT
        packet[i2++] = 0x00;           //          Error Index 0
        packet[i2++] = 0x30;           //          sequence
        packet[i2++] = Convert.ToByte(6+oidcount-1);
        packet[i2++] = 0x30;         //            sequence
        packet[i2++] = Convert.ToByte(6+oidcount-1-2);
        packet[i2++] = 0x06;         //              object identifier
        packet[i2++] = Convert.ToByte(oidcount-1);
        // 0x2B encodes the first two components, 1 and 3, together, so copying continues from
        // encoded byte 2; this assumes 1 and 3 each took one byte.
        packet[i2++] = 0x2B;         //                object 1.3
        for (int i=2; i<oidcount; i++) packet[i2++] = oid[i];
        packet[i2++] = 0x05;         //              NULL
        packet[i2++] = 0x00;         //              "

        int n = 0;
        bool gotit = true;

        // Up to three sends, each with a 1 second receive timeout. A timeout raises
        // SocketException, which leads to the next send. The reply overwrites the request buffer.
        for(int retry=0; retry<3; retry++) {
          sock.SendTo( packet, length, SocketFlags.None, iep);
          try {
            sock.ReceiveTimeout = 1000;
            n = sock.ReceiveFrom(packet, ref ep);
            gotit = true;
          }
          catch (SocketException) {
            gotit = false;
          }
          if (gotit) break;
        }
        if (!gotit) {
          return -1;
        }

        int pos = 0;
        int len = 0;
        // Decoding steps past each field by tag and length. Tags are checked only at the outer
        // sequence, the response PDU (0xA2), the variable list, the first variable and its OID;
        // any mismatch logs the reply in hex and returns 0.
        if (packet[pos]==0x30) {
          pos = pos + lengthlength(packet, pos, ref len) + 1;
        }
        else {
          for (int i=0; i<n; i++) snmpHex = snmpHex + " " + hexch[packet[i] >> 4] + hexch[packet[i] & 0x0f];
          logmsg("Error near 1st 0x030 " + snmpHex + " " + iep.Address );
          return 0;
        }
        // Skips version and community, assuming one-byte lengths.
        pos = pos + packet[pos+1] + 2;
        pos = pos + packet[pos+1] + 2;
        if (packet[pos]==0xA2) {
          pos = pos + lengthlength(packet, pos, ref len) + 1;
        }
        else {
          for (int i=0; i<n; i++) snmpHex = snmpHex + " " + hexch[packet[i] >> 4] + hexch[packet[i] & 0x0f];
          logmsg("Error near 0xA2 " + snmpHex + " " + iep.Address );
          return 0;
        }
        // Request id, error status and error index are skipped unread.
        pos = pos + packet[pos+1] + 2;
        pos = pos + packet[pos+1] + 2;
        pos = pos + packet[pos+1] + 2;
        if (packet[pos]==0x30) {
          pos = pos + lengthlength(packet, pos, ref len) + 1;
        }
        else {
          for (int i=0; i<n; i++) snmpHex = snmpHex + " " + hexch[packet[i] >> 4] + hexch[packet[i] & 0x0f];
          logmsg("Error near 2nd 0x030 " + snmpHex + " " + iep.Address );
          return 0;
        }
        if (packet[pos]==0x30) {
          pos = pos + lengthlength(packet, pos, ref len) + 1;
        }
        else {
          for (int i=0; i<n; i++) snmpHex = snmpHex + " " + hexch[packet[i] >> 4] + hexch[packet[i] & 0x0f];
          logmsg("Error near 3rd 0x030 " + snmpHex + " " + iep.Address );
          return 0;
        }
        // Rebuilds the returned OID into snmpMib, starting from "1.3" and skipping the 0x2B byte,
        // collecting base-128 groups as the trap decoder does. Example: 0x2B 06 01 02 01 02 02 01
        // 01 05 gives 1.3.6.1.2.1.2.2.1.1.5.
        if (packet[pos]==0x06) {
          snmpMib = "1.3";
          byte blen = packet[pos+1];
          if (packet[pos+blen+1] == 0) {
            blen--;
          }
          int index = 0;
          for (int i = pos+3; i < pos+blen+2; i++) {
            int k = packet[i];
            index = (index << 7) + (k & 0x7F);
            if (k < 0x80) {
              snmpMib = snmpMib + "." + index;
              index = 0;
            }
          }
          pos = pos + packet[pos+1] + 2;
        }
        else {
          for (int i=0; i<n; i++) snmpHex = snmpHex + " " + hexch[packet[i] >> 4] + hexch[packet[i] & 0x0f];
          logmsg("Error near MIB " + snmpHex + " " + iep.Address );
          return 0;
        }
        // The value's tag decides which result fields are filled. All of them are cleared first,
        // so no field keeps data from an earlier call.
        int type = packet[pos];
        int p = pos + lengthlength(packet, pos, ref len) +1;
        snmpInt = 0;
        snmpString = "";
        snmpIp = "";
        snmpHex = "";
        // Integer, counter (0x41) and time tick (0x43) values are read unsigned and big-endian
        // into snmpInt.
        if (type == 0x02 || type == 0x41 || type == 0x43) {
          snmpInt = 0;
          for (int i=0; i<len; i++) {
            snmpInt = (snmpInt << 8) + packet[p + i];
          }
        }
        else if (type == 0x04) {
          // Strings are also kept as hex in snmpHex, which is how MAC addresses are stored. A
          // trailing NUL is dropped, and a four-byte string is also read into snmpIp, which is how
          // neighbour table addresses arrive.
          for (int i=0; i<len; i++) snmpHex = snmpHex + hexch[packet[p + i] >> 4] + hexch[packet[p + i] & 0x0f];
          if (len > 0 && packet[p + len - 1] == 0) len--;
          snmpString = System.Text.Encoding.ASCII.GetString(packet, p, len);
          if (len == 4) {
            snmpIp = packet[p].ToString() + "." + packet[p + 1].ToString() + "." + packet[p + 2].ToString() + "." + packet[p + 3].ToString();
          }
        }
        else if (type == 0x05) {
        }
        else if (type == 0x40) {
          // Values tagged 0x40 are four-byte addresses.
          snmpIp = packet[p].ToString() + "." + packet[p + 1].ToString() + "." + packet[p + 2].ToString() + "." + packet[p + 3].ToString();
        }
        else {
          for (int i=0; i<n; i++) snmpHex = snmpHex + " " + hexch[packet[i] >> 4] + hexch[packet[i] & 0x0f];
          logmsg("Unknown SNMP data " + snmpHex + " " + iep.Address );
        }
        return type;
      }
    }

    //
    //  Periodically collects the interface traffic counters of the
    //  SNMP capable devices and stores them in the RRDTool files.
    //
    static public class SNMPCollect {

      /// <summary>
      /// DEVICEMAX marks scanDeviceIndex as idle: while it holds that value no pass is running, and
      /// the threads wait on synctasks.
      /// </summary>
      private const int DEVICEMAX = 9999;
      private const int MAXTHREADS = 10;
      static private Thread[] collectThread = new System.Threading.Thread[MAXTHREADS];
      private static System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
      /// <summary>
      /// Starts with no permits, so the threads do nothing until the first timer tick releases
      /// them.
      /// </summary>
      static private Semaphore synctasks = new System.Threading.Semaphore(0, MAXTHREADS);
      static private Object sync = new Object();
      static private int scanDeviceIndex = DEVICEMAX;

      public static void Init() {
        scanDeviceIndex = DEVICEMAX;
        for(int i=0; i<MAXTHREADS; i++) {
          collectThread[i] = new System.Threading.Thread(new System.Threading.ThreadStart(SNMPDataCollectTask));
          collectThread[i].Name = "SNMPCollect" + i;
          collectThread[i].Start();
        }
        // A Windows Forms timer, so ticks arrive on the UI thread.
        timer.Interval = SNMPCollectInterval;
        timer.Tick += new EventHandler(timer_Tick);
        timer.Start();
      }

      /// <summary>
      /// Applies a changed SNMPCollectInterval by restarting the timer.
      /// </summary>
      public static void ChangeTimer() {
        timer.Stop();
        timer.Interval = SNMPCollectInterval;
        timer.Start();
      }

      public static void Close() {
        for (int i=0; i<MAXTHREADS; i++) collectThread[i].Abort();
        for (int i = 0; i < MAXTHREADS; i++) {
          while ((collectThread[i].ThreadState & System.Threading.ThreadState.Stopped) == 0) Thread.Sleep(1);
        }
      }

      /// <summary>
      /// Starts a pass by resetting the index to 0 and releasing one permit per thread. If the
      /// previous pass is still running, it only logs that collection takes too long.
      /// </summary>
      public static void timer_Tick(Object obj, EventArgs e) {
        if (device.max == 0) return; // no device yet to collect from
        lock (sync) {
          if (scanDeviceIndex == DEVICEMAX) {
            scanDeviceIndex = 0;
            synctasks.Release( MAXTHREADS );
          }
          else {
            logmsg( "SNMP Data collection takes too long." );
          }
        }
      }

      /// <summary>
      /// Each permit lets a thread take device indices until the pass wraps to DEVICEMAX. For each
      /// visible SNMP device, it creates the counter file if needed and writes one "N" sample with
      /// an in and an out value per interface.
      /// </summary>
      public static void SNMPDataCollectTask() {
        while (true) {
          synctasks.WaitOne();
          while (true) {
            int i;
            lock (sync) {
              if (scanDeviceIndex == DEVICEMAX) break;
              i = scanDeviceIndex;
              scanDeviceIndex++;
              if (scanDeviceIndex >= device.max) scanDeviceIndex = DEVICEMAX;
            }
            if (!device.devices[i].deleted) {
              if (!device.devices[i].hide) {
                // The clock check is shared with Scan: the device is skipped when the clock has
                // gone back.
                if (!(DateTime.Now < RRDTool.gclock)) {
                  RRDTool.gclock = DateTime.Now;
                  if (device.devices[i].SNMPcheck) {
                    string name = "S" + device.devices[i].ip.ToString() + ".rrd";
                    string data = " -s 60";
                    // A new file gets two DERIVE sources per interface, so octet counters become
                    // per-second rates, with the same 60 second step and 24 hour and 30 day
                    // archives as the ping file. Sources are fixed at creation, which ties the
                    // file to the interface count at that moment.
                    if (!File.Exists(name)) {
                      for (int j=0; j<device.devices[i].ifNumber; j++) {
                        data = data + " DS:InOctets" + j + ":DERIVE:120:0:U DS:OutOctets" + j + ":DERIVE:120:0:U";
                      }
                      data = data + " RRA:MAX:0.5:2:720 RRA:MAX:0.5:60:720";
                      RRDTool.CallRRDTool("create " + name + data);
                    }
                    SNMP snmp = new SNMP();
                    snmp.Open( device.devices[i].ip.ToString(), community );
                    snmp.snmpMib = OIDsysName;
                    // "N" stamps the update with the current time. Each interface adds ":in:out",
                    // with U when the interface is not enabled or its counter could not be read;
                    // two interfaces might give " N:1200:800:U:U".
                    data = " N";
                    if (snmp.get("get") == 0x04) {
                      for (int j=0; j<device.devices[i].ifNumber; j++) {
                        string ii = device.devices[i].ifInf[j].ifIndex.ToString();
                        snmp.snmpMib = "1.3.6.1.2.1.2.2.1.7." + ii;
                        string inoctets = "U";
                        string outoctets = "U";
                        if (snmp.get("get") == 0x02) {
                          device.devices[i].ifInf[j].ifAdminStatus = (int)(snmp.snmpInt);
                        }
                        // Counters are fetched only while ifAdminStatus, refreshed just above, is
                        // 1.
                        if (device.devices[i].ifInf[j].ifAdminStatus == 1) {
                          snmp.snmpMib = "1.3.6.1.2.1.2.2.1.10." + ii;
                          if (snmp.get("get") == 0x41) {
                            device.devices[i].ifInf[j].ifInOctets = snmp.snmpInt;
                            inoctets = snmp.snmpInt.ToString();
                          }
                          snmp.snmpMib = "1.3.6.1.2.1.2.2.1.16." + ii;
                          if (snmp.get("get") == 0x41) {
                            device.devices[i].ifInf[j].ifOutOctets = snmp.snmpInt;
                            outoctets = snmp.snmpInt.ToString();
                          }
                        }
                        data = data + ":" + inoctets + ":" + outoctets;
                      }
                      RRDTool.CallRRDTool("update " + name + data);
                    }
                    snmp.Close();
                  }
                }
              }
            }
          }
        }
      }
    }

    //
    //  This is the RRDTool class that is a wrapper
    //  to access RRDTool by executing the rrdtool command
    //  a bit kludgy since rrdtool isn't available as a dll
    //

    public static class RRDTool {
      /// <summary>
      /// Runs rrdtool.exe with the given arguments and waits up to 2 seconds. Calls are serialized
      /// by sync, so graph and update commands from different threads do not overlap. Standard
      /// output is logged unless it is empty or starts with "801x"; non-empty standard error is
      /// always logged; each is logged together with the command.
      /// </summary>
      public static void CallRRDTool(string cmd) {
        lock (sync) {
          Process a = new Process();
          a.StartInfo.FileName = "rrdtool.exe";
          a.StartInfo.CreateNoWindow     = true;
          a.StartInfo.UseShellExecute    = false;
          a.StartInfo.RedirectStandardError  = true;
          a.StartInfo.RedirectStandardOutput = true;
          a.StartInfo.Arguments = cmd;
          a.Start();
          a.WaitForExit(2000);
          string output = a.StandardOutput.ReadToEnd().Trim();
          if (output.Length != 0) {
            if (!output.StartsWith("801x")) {
              logmsg("RRDtool Stdout: " + output);
              logmsg("RRDtool Cmd: " + cmd);
            }
          }
          output = a.StandardError.ReadToEnd().Trim();
          if (output.Length != 0) {
            logmsg("RRDtool Stderr: " + output);
            logmsg("RRDtool Cmd: " + cmd);
          }
          a.Close();
        }
      }

      private static Object sync = new Object();
      /// <summary>
      /// Number of the current graph image, 0 to 7.
      /// </summary>
      public static int graphnumber = 0;
      /// <summary>
      /// Time of the last stored sample, shared by Scan and SNMPCollect; a sample taken while the
      /// clock reads earlier is dropped.
      /// </summary>
      public static DateTime gclock = DateTime.Now;
    }

    /// <summary>
    /// State passed through BeginReceive so ReceiveCallback can finish the receive and start the
    /// next one on the same client.
    /// </summary>
    public class UdpState {
      public IPEndPoint e;
      public UdpClient u;
    }

    private class oidpair {
      private string oid;
      private string text;
      public oidpair(string n, string v) {
        this.oid  = n;
        this.text = v;
      }
    };

    /// <summary>
    /// Window showing the graph image named by RRDTool.graphnumber, with a title above it and a
    /// Print button. The image is reloaded from file for each paint and each print, so it shows
    /// whatever file that number names at that moment.
    /// </summary>
    public class graph : Form {

      private PrintDocument docToPrint = new PrintDocument();
      const int TitleSpace  = 30;
      const int TitleMargin = 50;
      
      const int PrintLeft   = 40;
      const int PrintTop    = 50;
      public int dev;
      public string title;

      public graph() {
        string name = "g" + RRDTool.graphnumber + ".png";
        Bitmap fileimage = new Bitmap(name);
        this.AutoScroll = true;
        // The client area is the image plus TitleSpace for the title line.
        this.ClientSize=new Size(fileimage.Width, fileimage.Height + TitleSpace);
        this.Paint += new PaintEventHandler(graph_Paint);
        Button pb=new Button();
        pb.Parent = this;
        pb.Text = "Print";
        // Places the button near the right edge of the image.
        pb.Location = new Point(fileimage.Width-100,3);
        pb.AutoSize = true;
        pb.Click += new EventHandler(pb_Click);
        fileimage.Dispose();
      }

      private void pb_Click(object sender, EventArgs e) {
        PrintDialog pd = new PrintDialog();
        pd.AllowCurrentPage   = false;
        pd.AllowSelection     = false;
        pd.AllowSomePages     = false;
        pd.Document = docToPrint;
        DialogResult result = pd.ShowDialog();
        if (result == DialogResult.OK) {
          // The print handler is attached only for this Print call and removed afterwards, so
          // repeated prints do not pile up handlers.
          docToPrint.PrintPage += new System.Drawing.Printing.PrintPageEventHandler(docToPrint_PrintPage);
          docToPrint.Print();
          docToPrint.PrintPage -= new System.Drawing.Printing.PrintPageEventHandler(docToPrint_PrintPage);
        }
      }
    
      private void docToPrint_PrintPage(object sender, System.Drawing.Printing.PrintPageEventArgs e) {
        string name = "g" + RRDTool.graphnumber + ".png";
        Bitmap fileimage = new Bitmap(name);
        // Prints the image 80 units down, with the current time and the title in the band above
        // it.
        e.Graphics.DrawImage(fileimage, PrintLeft, 80);
        Font drawFont = new Font("Arial", 10, FontStyle.Regular, GraphicsUnit.Point);
        StringFormat drawFormat = new StringFormat();
        drawFormat.LineAlignment = StringAlignment.Center;
        drawFormat.Alignment = StringAlignment.Near;
        e.Graphics.DrawString(DateTime.Now.ToLocalTime() + "  " + title,  
          drawFont, Brushes.Black, 
          new RectangleF(TitleMargin, PrintTop, fileimage.Width-TitleMargin, TitleSpace-1), 
          drawFormat);
        fileimage.Dispose();
      }
      
      /// <summary>
      /// Draws the image below the title band, and the title inside that band.
      /// </summary>
      private void graph_Paint(object sender, PaintEventArgs e) {
        string name = "g" + RRDTool.graphnumber + ".png";
        Bitmap fileimage = new Bitmap(name);
        e.Graphics.DrawImage(fileimage, 0, TitleSpace);
        Font drawFont = new Font("Arial", 10, FontStyle.Regular, GraphicsUnit.Point);
        StringFormat drawFormat = new StringFormat();
        drawFormat.LineAlignment = StringAlignment.Center;
        drawFormat.Alignment = StringAlignment.Near;
        e.Graphics.DrawString(title, 
          drawFont, Brushes.Black, 
          new RectangleF(TitleMargin, 0, fileimage.Width-TitleMargin, TitleSpace-1), 
          drawFormat);
        fileimage.Dispose();
      }
    }
  }
}
