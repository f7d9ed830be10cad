/*
 * Drives a real serial link: the constructor writes a junk file and two JPEG frames into a fresh
 * temporary folder, starts board.py under python3 with the device path and those file names, and
 * waits until the device is listed. Connect walks the form through choosing the port, the device
 * dropping out after a line on the script's input, and its reopening; Receive then raises
 * DataReceived until enough frames are counted. Each test gets its own form and board process, and
 * Dispose removes both along with the device path and folder.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace JcuDemo.Tests
{
	// The jobs on an open port, through the form's real serial port on the board stand-in (stubs/board.py).
	public class BoardTests : IDisposable
	{
		/// <summary>
		/// Passed to the script, polled through GetPortNames and deleted again in Dispose.
		/// </summary>
		private const string Device = "/dev/ttyACM0";

		// Bytes before a start marker, an end marker among them, then two frames of different sizes.
		private static readonly byte[] Junk = { 1, 0xFF, 0xD9, 0xFF, 2 };

		/// <summary>
		/// The two sizes differ so that the shown image's size tells which frame came last.
		/// </summary>
		private readonly byte[][] frames = { BoardTests.Jpeg(16, 8), BoardTests.Jpeg(8, 16) };

		private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		private readonly Process board;

		/// <summary>
		/// Built by FormTests.Start, so the timer is stopped and each tick comes from the test.
		/// </summary>
		private readonly JcuDemoForm form = FormTests.Start();

		public BoardTests()
		{
			Directory.CreateDirectory(this.folder);
			// The order here is the order of the script's arguments after the device path: junk
			// first, then the frames.
			string[] files = { "junk", "frame0.jpg", "frame1.jpg" };
			File.WriteAllBytes(Path.Combine(this.folder, files[0]), BoardTests.Junk);
			File.WriteAllBytes(Path.Combine(this.folder, files[1]), this.frames[0]);
			File.WriteAllBytes(Path.Combine(this.folder, files[2]), this.frames[1]);
			string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "board.py");
			ProcessStartInfo start = new ProcessStartInfo("python3", script + " " + BoardTests.Device + " " + string.Join(" ", files));
			// The script is given bare file names, so it runs inside the folder that holds them.
			start.WorkingDirectory = this.folder;
			start.UseShellExecute = false;
			// Connect writes a line to this input to make the device drop out.
			start.RedirectStandardInput = true;
			this.board = Process.Start(start);
			// The constructor fails if the device is not listed within about five seconds.
			BoardTests.Wait(BoardTests.Listed);
		}

		private static byte[] Jpeg(int width, int height)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				// A blank bitmap is enough; only the encoded bytes and the size are checked.
				new Bitmap(width, height).Save(stream, ImageFormat.Jpeg);
				return stream.ToArray();
			}
		}

		private static bool Listed()
		{
			return SerialPort.GetPortNames().Contains(BoardTests.Device);
		}

		private static void Wait(Func<bool> done)
		{
			// At most 100 polls 50 ms apart, about five seconds; the final assert turns a timeout
			// into a failure.
			for (int i = 0; i < 100 && !done(); i++)
			{
				Thread.Sleep(50);
			}
			Assert.True(done());
		}

		private void Connect()
		{
			ListBox list = FormTests.Field<ListBox>(this.form, "ComListBox");
			// The first tick fills the list, which must happen before the device can be selected.
			FormTests.Tick(this.form);
			list.SelectedItem = BoardTests.Device;
			this.board.StandardInput.WriteLine();
			// While the device is gone, a tick must show the reconnect message and lock the list.
			BoardTests.Wait(() => !BoardTests.Listed());
			FormTests.Tick(this.form);
			Assert.Equal("Reconnecting...", FormTests.Field<Label>(this.form, "UsrMsgLbl").Text);
			Assert.False(list.Enabled);
			BoardTests.Wait(BoardTests.Listed);
			// Once the device is back, this tick is expected to open the port and reach mode 3.
			FormTests.Tick(this.form);
			Assert.Equal(3, this.form.ConnectMode);
			Assert.True(FormTests.Field<SerialPort>(this.form, "serialPort1").IsOpen);
			Assert.True(FormTests.Field<Button>(this.form, "Discon_button").Visible);
		}

		// Raises the port's DataReceived as the serial driver would, until the form has counted the frames.
		private void Receive(int frameCount)
		{
			SerialPort port = FormTests.Field<SerialPort>(this.form, "serialPort1");
			object[] data = { SerialData.Chars };
			// The event args type has no public constructor, so it is built through reflection
			// with SerialData.Chars.
			object e = Activator.CreateInstance(typeof(SerialDataReceivedEventArgs), BindingFlags.NonPublic | BindingFlags.Instance, null, data, null);
			// Up to 200 rounds 10 ms apart, about two seconds; it stops early at frameCount but
			// asserts nothing itself.
			for (int i = 0; i < 200 && this.form.RcvDataNum < frameCount; i++)
			{
				FormTests.Call(port, "OnDataReceived", e);
				Application.DoEvents();
				Thread.Sleep(10);
			}
		}

		public void Dispose()
		{
			this.form.Dispose();
			this.board.Kill();
			this.board.WaitForExit();
			File.Delete(BoardTests.Device);
			Directory.Delete(this.folder, true);
		}

		[Fact]
		public void ConnectedOnceBytesArrive()
		{
			this.Connect();
			// With the port open but no byte handled yet, the message still reads Reconnecting.
			FormTests.Tick(this.form);
			Assert.Equal("Reconnecting...", FormTests.Field<Label>(this.form, "UsrMsgLbl").Text);
			this.Receive(1);
			FormTests.Tick(this.form);
			Assert.Equal("Connected", FormTests.Field<Label>(this.form, "UsrMsgLbl").Text);
		}

		[Fact]
		public void WholeFramesAreCountedAndTheLastShown()
		{
			this.Connect();
			this.Receive(7);
			// The board's bytes arrive from the start of its files, so the received count tells which frames ended.
			int firstEnd = BoardTests.Junk.Length + this.frames[0].Length;
			int cycle = firstEnd + this.frames[1].Length;
			int rest = this.form.RcvBpsNum % cycle;
			Assert.Equal(this.form.RcvBpsNum / cycle * 2 + (rest >= firstEnd ? 1 : 0), this.form.RcvDataNum);
			Assert.True(this.form.RcvDataNum >= 7);
			Assert.Equal(rest >= firstEnd ? new Size(16, 8) : new Size(8, 16), this.form.DispImageBox.Image.Size);
		}

		[Fact]
		public void RecWritesTheFramesUnchanged()
		{
			this.Connect();
			// Recordings then land in the same temporary folder that Dispose deletes.
			this.form.PathData = this.folder;
			this.Receive(2);
			Assert.Empty(Directory.GetFiles(this.folder, "JcuDemoRec*"));
			// Frames counted before recording starts are left out of the file count.
			int unrecorded = this.form.RcvDataNum;
			FormTests.Field<CheckBox>(this.form, "RecBtn").Checked = true;
			this.Receive(unrecorded + 3);
			Assert.Equal(this.form.RcvDataNum - unrecorded, this.form.FileNum);
			byte[] first = File.ReadAllBytes(this.folder + "/JcuDemoRec0.jpg");
			// Recording can begin on either frame; after the first, the files must alternate.
			int index = first.SequenceEqual(this.frames[0]) ? 0 : 1;
			for (int i = 0; i < this.form.FileNum; i++)
			{
				Assert.Equal(this.frames[(index + i) % 2], File.ReadAllBytes(this.folder + "/JcuDemoRec" + i + ".jpg"));
			}
		}

		[Fact]
		public void DisconClosesThePort()
		{
			this.Connect();
			this.Receive(1);
			FormTests.Field<Button>(this.form, "Discon_button").PerformClick();
			Assert.False(FormTests.Field<SerialPort>(this.form, "serialPort1").IsOpen);
			// Disconnecting returns the form to mode 0, with the list usable and the button
			// hidden.
			Assert.Equal(0, this.form.ConnectMode);
			Assert.True(FormTests.Field<ListBox>(this.form, "ComListBox").Enabled);
			Assert.False(FormTests.Field<Button>(this.form, "Discon_button").Visible);
			Assert.Equal("Select Port", FormTests.Field<Label>(this.form, "UsrMsgLbl").Text);
		}
	}
}
