using System; using System.Drawing; using System.Windows.Forms;
internal class VrGameTile : Control
{
    public string EpisodeNumber { get; set; }
    public string GameTitle { get; set; }
    public string GameSubtitle { get; set; }
    public Color AccentColor { get; set; }
    public bool Available { get; set; }
    public Image CoverImage { get; set; }
    public float UiScale { get; set; }
}
