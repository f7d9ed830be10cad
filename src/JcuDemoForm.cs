/*
 * Holds the state shared by the UI thread, the timer and the serial receive handler, and builds
 * the form. The constructor creates the controls, sets PathData to the folder holding the
 * assembly, where the status images are read and recordings are written, and allocates a 64 KiB
 * frame buffer.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Media;

namespace JcuDemo
{
	public partial class JcuDemoForm : Form
	{
		private IContainer components;

		// Class-Level Variable Definitions

		private SerialPort serialPort1;

		private ListBox ComListBox;

		public PictureBox DispImageBox;

		public byte[] RcvImgData;

		public int RcvImageSize;

		public int RcvTotalDataSize;

		/// <summary>
		/// 1 while a frame is being collected after FF D8, 0 while a start marker is awaited.
		/// </summary>
		public int ImageRcvInfo;

		/// <summary>
		/// Values 0 to 3, stepped through by the timer and reset to 0 on disconnect.
		/// </summary>
		public int ConnectMode;

		public int DataSize;

		public int RcvDataNum;

		public int RcvBpsNum;

		public int LastRcvDataNum;

		public int LastRcvBpsNum;

		public int RcvExpectedSize;

		public int BackScanLine;

		public int Font;

		public int SyncMode;

		public int FileWrite;

		public int FileNum;

		public string PathData;

		public string PortNumText;

		public static Image DispImg;

		public unsafe static IDirect3DDevice9* pDevice3DMain;

		private Timer timer1;

		private Label DispFPS;

		private Label DispBPS;

		private Label DispAVE;

		private ToolTip toolTip1;

		private CheckBox RecBtn;

		private Label UsrMsgLbl;

		private Button Discon_button;

		private Label SyncModelabel;

		public JcuDemoForm()
		{
			this.InitializeComponent();
			// CodeBase is a URI, so LocalPath turns it into a file system path.
			this.PathData = Path.GetDirectoryName(new Uri(typeof(JcuDemoForm).Assembly.CodeBase).LocalPath);
			this.RcvImgData = new byte[65536];
		}
	}
}
