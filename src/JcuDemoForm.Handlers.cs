/*
 * Receives JPEG images from a board over a serial port and shows them in the picture box. A
 * half-second timer moves ConnectMode along: 0 keeps the port list fresh, picking a port sets 1,
 * the timer goes to 2 once that port leaves the system list, and to 3 once it is listed again and
 * opens. The port's DataReceived handler builds each frame in RcvImgData, and ShowImage hands the
 * decoded image to the UI thread. The timer turns the frame and byte counters from the receive
 * path into rates.
 */
using System;
using System.Collections.Generic;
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
		private void DisposeComponents()
		{
			if (this.components != null)
			{
				this.components.Dispose();
			}
		}

		public void InitializeComponent()
		{
			this.components = new Container();
			this.serialPort1 = new SerialPort(this.components);
			this.ComListBox = new ListBox();
			this.DispImageBox = new PictureBox();
			this.timer1 = new Timer(this.components);
			this.DispFPS = new Label();
			this.DispBPS = new Label();
			this.DispAVE = new Label();
			this.toolTip1 = new ToolTip(this.components);
			this.RecBtn = new CheckBox();
			this.SyncModelabel = new Label();
			this.UsrMsgLbl = new Label();
			this.Discon_button = new Button();
			((ISupportInitialize)this.DispImageBox).BeginInit();
			base.SuspendLayout();
			this.serialPort1.BaudRate = 460800;
			this.serialPort1.PortName = "COM16";
			this.serialPort1.DataReceived += this.serialPort1_DataReceived;
			this.ComListBox.FormattingEnabled = true;
			this.ComListBox.ItemHeight = 12;
			this.ComListBox.Location = new Point(12, 39);
			this.ComListBox.Name = "ComListBox";
			this.ComListBox.Size = new Size(63, 232);
			this.ComListBox.TabIndex = 4;
			this.ComListBox.SelectedIndexChanged += this.ComListBox_SelectedIndexChanged;
			this.DispImageBox.BackColor = SystemColors.Window;
			this.DispImageBox.Location = new Point(98, 12);
			this.DispImageBox.Name = "DispImageBox";
			this.DispImageBox.Size = new Size(800, 480);
			this.DispImageBox.TabIndex = 6;
			this.DispImageBox.TabStop = false;
			this.DispImageBox.BackgroundImageChanged += this.DispImageBox_BackgroundImageChanged;
			this.timer1.Enabled = true;
			this.timer1.Interval = 500;
			this.timer1.Tick += this.timer1_Tick;
			this.DispFPS.AutoSize = true;
			this.DispFPS.Location = new Point(13, 380);
			this.DispFPS.Name = "DispFPS";
			this.DispFPS.Size = new Size(0, 12);
			this.DispFPS.TabIndex = 9;
			this.DispFPS.Visible = false;
			this.DispBPS.AutoSize = true;
			this.DispBPS.Location = new Point(13, 398);
			this.DispBPS.Name = "DispBPS";
			this.DispBPS.Size = new Size(0, 12);
			this.DispBPS.TabIndex = 10;
			this.DispBPS.Visible = false;
			this.DispAVE.AutoSize = true;
			this.DispAVE.Location = new Point(14, 417);
			this.DispAVE.Name = "DispAVE";
			this.DispAVE.Size = new Size(0, 12);
			this.DispAVE.TabIndex = 11;
			this.DispAVE.Visible = false;
			this.RecBtn.Appearance = Appearance.Button;
			this.RecBtn.FlatStyle = FlatStyle.System;
			this.RecBtn.Font = new Font("MS UI Gothic", 9f, FontStyle.Bold, GraphicsUnit.Point, 128);
			this.RecBtn.ForeColor = Color.Red;
			this.RecBtn.Location = new Point(12, 462);
			this.RecBtn.Name = "RecBtn";
			this.RecBtn.Size = new Size(63, 23);
			this.RecBtn.TabIndex = 14;
			this.RecBtn.Text = "  Rec.";
			this.RecBtn.UseVisualStyleBackColor = true;
			this.RecBtn.CheckedChanged += this.RecBtn_CheckedChanged;
			this.SyncModelabel.AutoSize = true;
			this.SyncModelabel.Location = new Point(14, 444);
			this.SyncModelabel.Name = "SyncModelabel";
			this.SyncModelabel.Size = new Size(57, 12);
			this.SyncModelabel.TabIndex = 15;
			this.SyncModelabel.Text = "SyncMode";
			this.SyncModelabel.Visible = false;
			this.UsrMsgLbl.AutoSize = true;
			this.UsrMsgLbl.Location = new Point(13, 12);
			this.UsrMsgLbl.Name = "UsrMsgLbl";
			this.UsrMsgLbl.Size = new Size(62, 12);
			this.UsrMsgLbl.TabIndex = 16;
			this.UsrMsgLbl.Text = "Select Port";
			this.Discon_button.Location = new Point(12, 277);
			this.Discon_button.Name = "Discon_button";
			this.Discon_button.Size = new Size(63, 23);
			this.Discon_button.TabIndex = 17;
			this.Discon_button.Text = "Discon.";
			this.Discon_button.UseVisualStyleBackColor = true;
			this.Discon_button.Visible = false;
			this.Discon_button.Click += this.Discon_button_Click;
			base.AutoScaleDimensions = new SizeF(6f, 12f);
			base.AutoScaleMode = AutoScaleMode.Font;
			base.BackColor = SystemColors.Control;
			base.ClientSize = new Size(921, 499);
			base.Controls.Add(this.Discon_button);
			base.Controls.Add(this.UsrMsgLbl);
			base.Controls.Add(this.SyncModelabel);
			base.Controls.Add(this.RecBtn);
			base.Controls.Add(this.DispAVE);
			base.Controls.Add(this.DispBPS);
			base.Controls.Add(this.DispFPS);
			base.Controls.Add(this.DispImageBox);
			base.Controls.Add(this.ComListBox);
			base.KeyPreview = true;
			base.Name = "JcuDemoForm";
			this.Text = "JcuDemoForm";
			base.FormClosing += this.JcuDemoForm_FormClosing;
			base.KeyDown += this.JcuDemoForm_KeyDown;
			((ISupportInitialize)this.DispImageBox).EndInit();
			base.ResumeLayout(false);
			base.PerformLayout();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					this.DisposeComponents();
				}
				finally
				{
					base.Dispose(true);
				}
			}
			else
			{
				base.Dispose(false);
			}
		}

		public void PortRenew()
		{
			string[] portNames = SerialPort.GetPortNames();
			this.ComListBox.Items.Clear();
			this.ComListBox.Items.AddRange(portNames);
		}

		public unsafe void SetIDirect3D9Device(IDirect3DDevice9* pDevice)
		{
			JcuDemoForm.pDevice3DMain = pDevice;
		}

		private void ComListBox_SelectedIndexChanged(object sender, EventArgs e)
		{
			if (this.ConnectMode < 2)
			{
				if (this.ComListBox.SelectedIndex >= 0)
				{
					this.PortNumText = this.ComListBox.Text;
					this.ConnectMode = 1;
					this.DispImageBox.Image = Image.FromFile(this.PathData + "/JcuDemoImg2.jpg");
					this.UsrMsgLbl.Text = "Reset bord";
				}
			}
		}

		private void DispImageBox_BackgroundImageChanged(object sender, EventArgs e)
		{
		}

		private void timer1_Tick(object sender, EventArgs e)
		{
			string[] portNames = null;
			// Each count adds this tick to the last one, so two 500 ms ticks give one second: 12
			// and 13 frames make 25fps, and 600000 bytes make 4800kbps with an average of 24
			// kbyte.
			int frameCount = this.RcvDataNum + this.LastRcvDataNum;
			int byteCount = this.RcvBpsNum + this.LastRcvBpsNum;
			this.LastRcvDataNum = this.RcvDataNum;
			this.LastRcvBpsNum = this.RcvBpsNum;
			this.RcvDataNum = 0;
			this.RcvBpsNum = 0;
			if (frameCount > 0)
			{
				int kbps = byteCount * 8 / 1000;
				int average = byteCount / frameCount / 1000;
				this.DispFPS.Text = frameCount + "fps";
				this.DispBPS.Text = kbps + "kbps";
				this.DispAVE.Text = "(Ave:" + average + "kbyte)";
				// The frame rate label shows by itself only once a window has more than 45 frames;
				// F1 also shows it.
				if (frameCount > 45)
				{
					this.DispFPS.Visible = true;
				}
			}
			else
			{
				this.DispFPS.Text = "No data";
				if (byteCount > 0)
				{
					this.DispBPS.Text = byteCount * 8 / 1000 + "kbps";
				}
				else
				{
					this.DispBPS.Text = "No bps data";
				}
				this.DispAVE.Text = "No ave data";
			}
			// While idle with no usable selection the list is rebuilt each tick, and rebuilding
			// clears the selection.
			if (this.ConnectMode == 0 && (this.ComListBox.SelectedIndex < 1 || this.ComListBox.SelectedIndex > 255))
			{
				this.PortRenew();
			}
			// Mode 1 waits for the chosen port to leave the list: it goes to 2 and returns to 1
			// only if the name is still present.
			if (this.ConnectMode == 1)
			{
				portNames = SerialPort.GetPortNames();
				this.ConnectMode = 2;
				for (int i = 0; i < portNames.Length; i++)
				{
					if (portNames[i] == this.PortNumText)
					{
						this.ConnectMode = 1;
					}
				}
				if (this.ConnectMode == 2)
				{
					this.UsrMsgLbl.Text = "Reconnecting...";
					this.DispImageBox.Image = Image.FromFile(this.PathData + "/JcuDemoImg3.jpg");
					this.ComListBox.Enabled = false;
				}
			}
			// Mode 2 polls each tick until the name is listed again, then opens it and moves to 3.
			if (this.ConnectMode == 2)
			{
				portNames = SerialPort.GetPortNames();
				int i = 0;
				while (i < portNames.Length)
				{
					if (portNames[i] == this.PortNumText)
					{
						this.serialPort1.PortName = this.PortNumText;
						try
						{
							this.serialPort1.Open();
						}
						catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
						{
							// Listed but not ready yet, or busy: it is tried again on the next tick.
							break;
						}
						this.ConnectMode = 3;
						this.DispImageBox.Image = Image.FromFile(this.PathData + "/JcuDemoImg4.jpg");
						this.Discon_button.Visible = true;
					}
					i++;
				}
			}
			// The label changes only after bytes have actually arrived on the opened port.
			if (this.ConnectMode == 3 && byteCount > 0)
			{
				this.UsrMsgLbl.Text = "Connected";
			}
		}

		// The board sends whole JPEG images back to back: each runs from FF D8 to FF D9. While waiting
		// for a start marker (ImageRcvInfo 0) only the last byte is kept, so that a marker split
		// between two reads is still found.
		private void serialPort1_DataReceived(object sender, SerialDataReceivedEventArgs e)
		{
			byte[] buffer = new byte[this.serialPort1.BytesToRead];
			this.DataSize = this.serialPort1.Read(buffer, 0, buffer.Length);
			this.RcvBpsNum += this.DataSize;
			for (int i = 0; i < this.DataSize; i++)
			{
				// True when the byte stored before this one is FF, so this byte may end a two-byte
				// marker.
				bool marker = this.RcvImageSize > 0 && this.RcvImgData[this.RcvImageSize - 1] == 0xFF;
				// Outside a frame the buffer is emptied before each byte unless this byte
				// completes FF D8, so only the last byte is ever held.
				if (this.ImageRcvInfo == 0 && !(marker && buffer[i] == 0xD8))
				{
					this.RcvImageSize = 0;
				}
				else
				{
					this.ImageRcvInfo = 1;
				}
				// Full buffer doubles, for example from 65536 to 131072 bytes, so large frames are
				// not cut off.
				if (this.RcvImageSize == this.RcvImgData.Length)
				{
					Array.Resize(ref this.RcvImgData, this.RcvImageSize * 2);
				}
				this.RcvImgData[this.RcvImageSize++] = buffer[i];
				if (this.ImageRcvInfo == 1 && marker && buffer[i] == 0xD9)
				{
					this.ShowImage();
				}
			}
		}

		private void ShowImage()
		{
			// A copy of exactly RcvImageSize bytes is taken because the shared buffer is reused
			// for the next frame straight away.
			byte[] image = new byte[this.RcvImageSize];
			Array.Copy(this.RcvImgData, image, this.RcvImageSize);
			this.ImageRcvInfo = 0;
			this.RcvImageSize = 0;
			this.RcvDataNum++;
			if (this.FileWrite == 1)
			{
				// File numbers go on rising across recordings, since FileNum is never reset.
				File.WriteAllBytes(this.PathData + "/JcuDemoRec" + this.FileNum + ".jpg", image);
				this.FileNum++;
			}
			JcuDemoForm.DispImg = Image.FromStream(new MemoryStream(image));
			MethodInvoker show = delegate
			{
				this.DispImageBox.Image = JcuDemoForm.DispImg;
			};
			// SyncMode 1 blocks the serial thread until the image is on screen; otherwise the
			// update is only queued.
			if (this.SyncMode == 1)
			{
				this.Invoke(show);
			}
			else
			{
				this.BeginInvoke(show);
			}
		}

		private void Discon_button_Click(object sender, EventArgs e)
		{
			this.serialPort1.Close();
			this.ConnectMode = 0;
			// The partial frame is dropped, because the next byte in state 0 empties the buffer.
			this.ImageRcvInfo = 0;
			this.ComListBox.Enabled = true;
			this.Discon_button.Visible = false;
			this.UsrMsgLbl.Text = "Select Port";
		}

		private void JcuDemoForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (this.serialPort1 != null)
			{
				this.serialPort1.Dispose();
			}
			Module1.exit(0);
		}

		/// <summary>
		/// KeyPreview lets the form see these keys before the focused control does.
		/// </summary>
		private void JcuDemoForm_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.F1)
			{
				this.DispFPS.Visible = true;
				this.DispBPS.Visible = true;
				this.DispAVE.Visible = true;
			}
			if (e.KeyCode == Keys.F2)
			{
				this.DispFPS.Visible = false;
				this.DispBPS.Visible = false;
				this.DispAVE.Visible = false;
			}
			if (e.KeyCode == Keys.F4)
			{
				if (this.SyncMode == 0)
				{
					this.SyncMode = 1;
					this.SyncModelabel.Visible = true;
				}
				else
				{
					this.SyncMode = 0;
					this.SyncModelabel.Visible = false;
				}
			}
		}

		private void RecBtn_CheckedChanged(object sender, EventArgs e)
		{
			if (this.RecBtn.Checked)
			{
				this.FileWrite = 1;
			}
			else
			{
				this.FileWrite = 0;
			}
		}
	}
}
