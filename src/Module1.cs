/*
 * Entry point that runs the main form on an STA thread and imports the C runtime's exit.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace JcuDemo
{
	public static class Module1
	{
		[DllImport("msvcrt.dll")]
		public static extern void exit(int status);

		[STAThread]
		public static void Main()
		{
			Application.Run(new JcuDemoForm());
		}
	}
}
