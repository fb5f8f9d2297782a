/*
 * Checks the readers of the game's core file formats on bytes built in memory. The formats are the
 * tab-separated UTF-16 table, the NUI XML layout, a NIF scene with one mesh, and the .hit
 * collision mesh with its downward ray query. Each fact builds its input, parses it once and
 * asserts on the parsed fields. HitFile writes the binary layout the .hit reader expects.
 */
using System.IO;
using System.Linq;
using System.Text;
using DriftCity.Core;
using DriftCity.Core.Nif;
using Xunit;

namespace Program.Tests
{
    public class CoreFormatsTests
    {
        [Fact]
        public void XltTableReadsUtf16WithHeaderRowAndQuotedFields()
        {
            // The first two lines come before the header, which is the third line. The quoted
            // field holds a tab and doubled quotes, and the blank line between the rows is
            // skipped, so only two rows result.
            string text = "title\r\nmeta\r\nID\tName\tSpeed\r\n7\t\"Tab\tand \"\"quote\"\"\"\t1.5\r\n\r\n8\tPlain\tx\r\n";
            // 0xFF 0xFE is the UTF-16 little-endian byte order mark, which matches the byte order
            // Encoding.Unicode writes.
            var data = new byte[] { 0xFF, 0xFE }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();

            var t = XltTable.Parse(data);

            Assert.Equal(new[] { "ID", "Name", "Speed" }, t.Columns);
            Assert.Equal(2, t.Rows.Count);
            // Column lookup ignores case, so "id" finds the ID column.
            Assert.Equal(7, t.GetInt(t.Rows[0], "id"));
            Assert.Equal("Tab\tand \"quote\"", t.Get(t.Rows[0], "Name"));
            Assert.Equal(1.5f, t.GetFloat(t.Rows[0], "Speed"));
            // The Speed value "x" does not parse, so the supplied default of -1 comes back instead
            // of an error.
            Assert.Equal(-1f, t.GetFloat(t.Rows[1], "Speed", -1f));
        }

        [Fact]
        public void NuiLayoutFindsDialogsAndControlsByIdAndName()
        {
            // The assertions tie the attributes together: C is the dialog id, E the dialog key or
            // control name, F the anchor, B the control id and D its group. INFO holds texts and
            // sizes, NATION A the type and J an int. The last CONTROL sits outside any DIALOG.
            string nui = "<?xml version=\"1.0\"?><!-- layout -->\n" +
                "<DIALOG C=\"10000\" E=\"login\" F=\"10\" G=\"4,8\">" +
                "<CONTROL B=\"3\" D=\"grp\" E=\"ID_LOGIN_OK\"><INFO SZ1=\"100,20\" T1=\"A &amp; B\" FC1_1=\"80FF0000\"/>" +
                "<NATION A=\"2\" H=\"5,6\" J=\"13\"/></CONTROL>" +
                "<CONTROL B=\"4\" E=\"ID_LOGIN_PASS\"></CONTROL></DIALOG>" +
                "<DIALOG C=\"20000\"/><CONTROL B=\"9\" E=\"ID_ORPHAN\"/>";

            var doc = NuiDocument.Parse(Encoding.ASCII.GetBytes(nui));

            var login = doc.Get(10000);
            Assert.Equal("login", login.Key);
            Assert.Equal(10, login.Anchor);
            Assert.Equal(2, login.Controls.Count);
            // FindByControl returns the dialog that holds the named control, and null for a
            // control that belongs to no dialog.
            Assert.Same(login, doc.FindByControl("ID_LOGIN_PASS"));
            Assert.Null(doc.FindByControl("ID_ORPHAN"));
            var ok = login.Find("ID_LOGIN_OK");
            Assert.Equal(3, ok.Id);
            Assert.Equal("grp", ok.Group);
            // The XML parse unescapes &amp; back to a plain ampersand.
            Assert.Equal("A & B", ok.I("T1"));
            Assert.Equal(2, ok.Type);
            Assert.Equal(13, NuiControl.Int(ok.Nation, "J", 0));
            Assert.True(NuiControl.TryVec2(ok.I("SZ1"), out float w, out float h));
            Assert.Equal((100f, 20f), (w, h));
            // "80FF0000" is read alpha first: 0x80 gives alpha 128 and the next byte, 0xFF, gives
            // red 255.
            Assert.True(NuiControl.TryColor(ok.I("FC1_1"), out byte r, out _, out _, out byte a));
            Assert.Equal((255, 128), (r, a));
            Assert.Empty(doc.Get(20000).Controls);
        }

        [Fact]
        public void NifNodeWithMeshParsesBlocksNamesAndTransforms()
        {
            // The nine floats are three x, y, z vertices for one triangle (0, 1, 2), placed at
            // translation (0, 2, 0) with scale 1.5.
            var nif = NifFile.Parse(TestFiles.Nif(new[] { 0f, 0f, 0f, 1f, 0f, 0f, 0f, 4f, 0f }, new ushort[] { 0, 1, 2 }, (0f, 2f, 0f), 1.5f));

            Assert.Null(nif.Error);
            Assert.Equal(new[] { "NiNode", "NiTriShape", "NiTriShapeData" }, nif.BlockTypes);
            // Only the NiNode is a root. Its child index 1 points to the NiTriShape block, whose
            // Data index in turn points to the NiTriShapeData block.
            var root = nif.RootObjects().Single() as NiNode;
            Assert.Equal("Scene Root", root.Name);
            Assert.Equal(new[] { 1 }, root.Children);
            var shape = nif.Get<NiTriShape>(root.Children[0]);
            Assert.Equal("Ground", shape.Name);
            Assert.Equal(2f, shape.Translation.Y);
            Assert.Equal(1.5f, shape.Scale);
            var data = nif.Get<NiTriShapeData>(shape.Data);
            Assert.Equal(3, data.NumVertices);
            Assert.Equal(new ushort[] { 0, 1, 2 }, data.Triangles);
            Assert.Equal(4f, data.Vertices[2].Y);
        }

        [Fact]
        public void HitMeshRayDownHitsTheHighestTriangleBelowTheStart()
        {
            // Two stacked squares: a floor at height 0 (surface 1) and a deck at height 3 (surface 2).
            var hit = HitMesh.Parse(HitFile(
                new[] { (0f, 0f, 0f), (10f, 0f, 0f), (10f, 10f, 0f), (0f, 10f, 0f), (0f, 0f, 3f), (5f, 0f, 3f), (0f, 5f, 3f) },
                new[] { (1, 0, 1, 2), (1, 0, 2, 3), (2, 4, 5, 6) }));

            // From height 10 at (1, 1) the ray meets the deck at 3 first. Started at 2, below the
            // deck, it reaches the floor at 0. At (8, 8), where x + y > 5, only the floor lies
            // below. (11, 1) is outside both squares, and a start at -1 is under everything, so
            // both miss.
            Assert.Equal(3, hit.TriangleCount);
            Assert.True(hit.RayDown(1f, 1f, 10f, out float height, out int surface));
            Assert.Equal((3f, 2), (height, surface));
            Assert.True(hit.RayDown(1f, 1f, 2f, out height, out surface));
            Assert.Equal((0f, 1), (height, surface));
            Assert.True(hit.RayDown(8f, 8f, 10f, out height, out _));
            Assert.Equal(0f, height);
            Assert.False(hit.RayDown(11f, 1f, 10f, out _, out _));
            Assert.False(hit.RayDown(1f, 1f, -1f, out _, out _));
            Assert.True(hit.Contains(9f, 9f));
            Assert.False(hit.Contains(-1f, 5f));
        }

        // A .hit file in the layout RoadMap reads: 32-byte header with the counts at 20, 24 and 28,
        // vertices, then 16-byte triangles (type, a, b, c) and no nodes.
        static byte[] HitFile((float, float, float)[] verts, (int, int, int, int)[] tris)
        {
            // The header is 16 zero bytes and a 1 at offset 16, then the counts at 20, 24 and 28,
            // which makes 32 bytes before the vertices.
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(new byte[16]); w.Write(1u); w.Write(verts.Length); w.Write(tris.Length); w.Write(0);
            foreach (var v in verts) { w.Write(v.Item1); w.Write(v.Item2); w.Write(v.Item3); }
            // Type 1 records carry 8 more bytes of direction.
            foreach (var t in tris) { w.Write(t.Item1); w.Write(t.Item2); w.Write(t.Item3); w.Write(t.Item4); if (t.Item1 == 1) { w.Write(0f); w.Write(1f); } }
            return ms.ToArray();
        }
    }
}
