using System.Linq;
using System.Windows.Forms;
using Xunit;

public class HubTests
{
    [Fact]
    public void StartShowsSixTilesWithTwoOpen()
    {
        T.WithLauncher(f =>
        {
            var tiles = (VrGameTile[])T.Get(f, "gameTiles");
            Assert.Equal(6, tiles.Length);
            Assert.Equal(new[] { 2, 4 }, Enumerable.Range(0, 6).Where(i => tiles[i].Available).ToArray());
            Assert.True(((Panel)T.Get(f, "hubPanel")).Visible);
        });
    }
}
