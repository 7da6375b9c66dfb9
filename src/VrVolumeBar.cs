using System; using System.Drawing; using System.Windows.Forms;
internal class VrVolumeBar : Control
{
    public float Value { get; set; }
    public event Action<float> VolumeChanged;
}
