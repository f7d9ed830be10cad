/*
 * Tests the form on its own, with its timer stopped, reaching its private fields and protected
 * handlers through reflection; BoardTests uses the same helpers. Field reads a non-public field,
 * Call invokes a non-public method, and Tick runs the timer's OnTick as if the interval had
 * elapsed. The assembly attribute runs the test classes one after another, since both kinds build
 * forms and touch serial device paths.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JcuDemo.Tests
{
	public class FormTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance per test, so each test starts from a fresh form.
		/// </summary>
		private readonly JcuDemoForm form = FormTests.Start();

		// The form as the program builds it, shown, with its timer stopped so that the tests tick it.
		public static JcuDemoForm Start()
		{
			JcuDemoForm form = new JcuDemoForm();
			// Stopping the timer keeps ticks from firing on their own between asserts.
			FormTests.Field<Timer>(form, "timer1").Enabled = false;
			form.Show();
			return form;
		}

		public static T Field<T>(object target, string name)
		{
			// Only non-public instance fields of the runtime type are found; a wrong name leaves
			// GetField null and fails here.
			return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
		}

		public static void Call(object target, string name, object argument)
		{
			BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Instance;
			// The overload is picked by the argument's runtime type, so it must match the
			// parameter type exactly, as KeyEventArgs does for OnKeyDown.
			target.GetType().GetMethod(name, flags, null, new[] { argument.GetType() }, null).Invoke(target, new[] { argument });
		}

		public static void Tick(JcuDemoForm form)
		{
			FormTests.Call(FormTests.Field<Timer>(form, "timer1"), "OnTick", EventArgs.Empty);
		}

		private string Text(string label)
		{
			return FormTests.Field<Label>(this.form, label).Text;
		}

		private bool Visible(string control)
		{
			return FormTests.Field<Control>(this.form, control).Visible;
		}

		public void Dispose()
		{
			this.form.Dispose();
		}

		[Fact]
		public void FirstTickListsThePorts()
		{
			FormTests.Tick(this.form);
			// The list must hold the system's port names in the same order.
			Assert.Equal(SerialPort.GetPortNames(), FormTests.Field<ListBox>(this.form, "ComListBox").Items.Cast<string>());
		}

		[Fact]
		public void ChosenPortIsKeptWhileReconnecting()
		{
			ListBox list = FormTests.Field<ListBox>(this.form, "ComListBox");
			// Names that no device uses, so the form cannot open either of them.
			list.Items.AddRange(new[] { "COM98", "COM99" });
			list.SelectedItem = "COM99";
			Assert.Equal(1, this.form.ConnectMode);
			Assert.Equal("COM99", this.form.PortNumText);
			// Choosing a port sets mode 1, keeps the name and asks for the board to be reset.
			Assert.Equal("Reset bord", this.Text("UsrMsgLbl"));
			Assert.NotNull(this.form.DispImageBox.Image);
			FormTests.Tick(this.form);
			Assert.Equal(2, this.form.ConnectMode);
			// Once past mode 1, a new choice leaves the kept port name unchanged.
			list.SelectedItem = "COM98";
			Assert.Equal("COM99", this.form.PortNumText);
		}

		[Fact]
		public void PortListedButNotReadyIsTriedAgain()
		{
			// Listed again after the reset, but no serial device yet: opening it fails.
			const string device = "/dev/ttyACM9";
			ListBox list = FormTests.Field<ListBox>(this.form, "ComListBox");
			list.Items.Add(device);
			list.SelectedItem = device;
			FormTests.Tick(this.form);
			// An empty ordinary file makes the path exist, yet opening it as a serial port fails;
			// finally removes it even if the tick throws.
			File.WriteAllBytes(device, new byte[0]);
			try
			{
				FormTests.Tick(this.form);
			}
			finally
			{
				File.Delete(device);
			}
			Assert.Equal(2, this.form.ConnectMode);
			Assert.False(FormTests.Field<SerialPort>(this.form, "serialPort1").IsOpen);
			Assert.Equal("Reconnecting...", this.Text("UsrMsgLbl"));
		}

		[Fact]
		public void FunctionKeysShowFiguresAndToggleSyncMode()
		{
			// F1 shows all three figure labels, F2 hides them, and F4 switches SyncMode between 1
			// and 0 with its label.
			FormTests.Call(this.form, "OnKeyDown", new KeyEventArgs(Keys.F1));
			Assert.True(this.Visible("DispFPS") && this.Visible("DispBPS") && this.Visible("DispAVE"));
			FormTests.Call(this.form, "OnKeyDown", new KeyEventArgs(Keys.F2));
			Assert.False(this.Visible("DispFPS") || this.Visible("DispBPS") || this.Visible("DispAVE"));
			FormTests.Call(this.form, "OnKeyDown", new KeyEventArgs(Keys.F4));
			Assert.Equal(1, this.form.SyncMode);
			Assert.True(this.Visible("SyncModelabel"));
			FormTests.Call(this.form, "OnKeyDown", new KeyEventArgs(Keys.F4));
			Assert.Equal(0, this.form.SyncMode);
			Assert.False(this.Visible("SyncModelabel"));
		}

		[Fact]
		public void TickFiguresCoverTwoTicks()
		{
			this.form.LastRcvDataNum = 20;
			this.form.RcvDataNum = 25;
			this.form.RcvBpsNum = 300000;
			FormTests.Tick(this.form);
			// The expected figures fit 20 + 25 = 45 frames over two ticks, 300000 bytes × 8 / 1000
			// = 2400 kbit, and 300000 / 45 ≈ 6666 bytes shown as 6.
			Assert.Equal(new[] { "45fps", "2400kbps", "(Ave:6kbyte)" }, new[] { this.Text("DispFPS"), this.Text("DispBPS"), this.Text("DispAVE") });
			// The figure labels stay hidden after this tick and are expected to show after the
			// next one.
			Assert.False(this.Visible("DispFPS"));
			this.form.RcvDataNum = 21;
			FormTests.Tick(this.form);
			Assert.True(this.Visible("DispFPS"));
			FormTests.Tick(this.form);
			this.form.RcvBpsNum = 1000;
			FormTests.Tick(this.form);
			// With 1000 bytes, 1000 × 8 / 1000 gives 8kbps, while the frame and average figures
			// report no data.
			Assert.Equal(new[] { "No data", "8kbps", "No ave data" }, new[] { this.Text("DispFPS"), this.Text("DispBPS"), this.Text("DispAVE") });
			FormTests.Tick(this.form);
			FormTests.Tick(this.form);
			Assert.Equal("No bps data", this.Text("DispBPS"));
		}

		[Fact]
		public void ClosingTheWindowEndsTheProgram()
		{
			// Module1.exit ends the process, so the form is closed in a process of its own: 3 would mean it went on.
			string code = "var form = new JcuDemo.JcuDemoForm(); form.Show(); form.Close(); System.Environment.Exit(3);";
			// The csharp tool evaluates the snippet against the built program and Windows Forms.
			ProcessStartInfo start = new ProcessStartInfo("csharp", "-r:JcuDemo.exe -r:System.Windows.Forms -e \"" + code + "\"");
			start.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
			start.UseShellExecute = false;
			Process program = Process.Start(start);
			Assert.True(program.WaitForExit(60000));
			// Code 0 shows that closing the form ended the process before the snippet's own
			// Exit(3) ran.
			Assert.Equal(0, program.ExitCode);
		}
	}
}
