using NodeNet;
using System.Windows.Forms;

namespace PriviTro {
public class Mobile {
	public static void UpdateDevice (string fileName) {
	}
}
}
