using System.IO.Ports;
using System.Windows.Forms;
using System.Net.Sockets;
using System.Media;

namespace JcuDemo
{
	public partial class JcuDemoForm : Form
	{
	}
}
