using System; using System.Drawing; using System.Windows.Forms;
internal partial class IE3V2Launcher : Form
{
    private void BuildIE3View() { throw new NotImplementedException(); }
}
