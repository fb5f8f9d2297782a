/*
 * Covers how the game finds and reads its data: locating the install from gameroot.txt, file
 * lookup that ignores case and slash style, CP949 text in layouts, DDS headers, and loading a
 * small city. Tests write files under Root with Write and call Mount so the data layer sees them.
 * They then read back through the game's own loaders. TextureLibrary is cleared in a finally
 * block, so textures cached by one test do not reach the next.
 */
using System;
using System.IO;
using System.Text;
using DriftCity;
using DriftCity.Game;
using DriftCity.UI;
using UnityEngine;
using Xunit;

namespace Program.Tests
{
    public class DataLayerTests : GameTest
    {
        [Fact]
        public void GameRootIsFoundFromGameRootTxtAndRefusedWithoutData()
        {
            // The program folder is where Application.dataPath's parent points; gameroot.txt sits in it.
            string program = Path.Combine(Root, "prog");
            // UNITY_DATA_PATH is pointed at prog/Data so that prog counts as the program folder.
            // The prior value is restored in finally, even when an assertion fails.
            Directory.CreateDirectory(program);
            string before = Environment.GetEnvironmentVariable("UNITY_DATA_PATH");
            Environment.SetEnvironmentVariable("UNITY_DATA_PATH", Path.Combine(program, "Data"));
            try
            {
                // A relative folder is read from the program's folder, after notes and blank lines.
                File.WriteAllText(Path.Combine(program, "gameroot.txt"), "# the install\n\n\"..\"\n");
                // The quoted ".." resolves against prog and gives Root's full path.
                Assert.Equal(Path.GetFullPath(Root), DriftCityData.ResolveGameRoot(program));

                File.WriteAllText(Path.Combine(program, "gameroot.txt"), "missing\n");
                // A folder that does not exist yields null, while Root, which holds the data,
                // resolves to itself when passed directly.
                Assert.Null(DriftCityData.ResolveGameRoot(program));
                Assert.Equal(Path.GetFullPath(Root), DriftCityData.ResolveGameRoot(Root));
            }
            finally
            {
                Environment.SetEnvironmentVariable("UNITY_DATA_PATH", before);
            }
        }

        [Fact]
        public void TableIsReadByAnyCaseAndSlash()
        {
            // The folder and extension are written in upper case on disk, so the reads below must
            // ignore case.
            Write("INIT\\License.XLT", TestFiles.Xlt("LicenseID\tLicenseIDName\tLicenseName\tSupport", "3\tLIC_STREET\tStreet\t1"));
            Mount();

            var licence = Assert.Single(Licences.All);
            Assert.Equal((3, "Street"), (licence.Id, licence.Name));
            // A leading slash, forward slashes and a different case all reach the same file's
            // bytes.
            Assert.Equal(File.ReadAllBytes(Path.Combine(Root, "Data", "INIT", "License.XLT")),
                DriftCityData.Files.Read("/Init/LICENSE.xlt"));
            // A table that is absent from the data throws FileNotFoundException instead of
            // returning null.
            Assert.Throws<FileNotFoundException>(() => DriftCityData.Files.Read("init\\vehiclelist.xlt"));
        }

        [Fact]
        public void Cp949TextInTheLayoutDecodes()
        {
            var nui = new MemoryStream();
            nui.Write(Encoding.ASCII.GetBytes("<DIALOG C=\"100\"><CONTROL B=\"1\" E=\"ID_TITLE\"><INFO T1=\""));
            // "한글" in code page 949.
            nui.Write(new byte[] { 0xC7, 0xD1, 0xB1, 0xDB });
            nui.Write(Encoding.ASCII.GetBytes("\"/><NATION A=\"1\"/></CONTROL></DIALOG>"));
            Write("GameUI\\game.nui", nui.ToArray());
            Mount();

            Assert.Equal("한글", UiAssets.Layout.Get(100).Find("ID_TITLE").I("T1"));
        }

        [Fact]
        public void DdsHeaderGivesSizeFormatAndMips()
        {
            // 8x4 DXT1 with three levels, each at least one 8-byte block.
            Write("effects\\spark.dds", Dds(8, 4, 3, 16 + 8 + 8));
            // The same header cut short after its second level.
            Write("effects\\cut.dds", Dds(8, 4, 3, 16 + 8 + 4));
            // Two hundred zero bytes carry no DDS magic, so Get returns null for this file.
            Write("effects\\junk.dds", new byte[200]);
            Mount();
            try
            {
                // Names resolve inside the given folder whatever their slash style or case.
                var spark = TextureLibrary.Get("effects/spark.dds", "effects");
                Assert.Equal((8, 4, TextureFormat.DXT1, 3), (spark.width, spark.height, spark.format, spark.mipmapCount));
                // Only complete levels are kept. At 8x4, level one takes 2x1 blocks (16 bytes) and
                // level two one block (8). The last 4 bytes fall short of level three's 8-byte
                // block, so the count is 2.
                Assert.Equal(2, TextureLibrary.Get("CUT.DDS", "effects").mipmapCount);
                Assert.Null(TextureLibrary.Get("junk.dds", "effects"));
            }
            finally
            {
                TextureLibrary.Clear();
            }
        }

        [Fact]
        public void CityOfTwoTerrainCellsAndOnePropLoads()
        {
            byte[] nif = TestFiles.Nif();
            var terrain = new BinaryWriter(new MemoryStream());
            // Writes the cell count 2, then 1 and 100. Each cell that follows is its index, the
            // NIF's length and the NIF bytes.
            terrain.Write(2); terrain.Write(1); terrain.Write(100f);
            foreach (int cell in new[] { 0, 1 }) { terrain.Write(cell); terrain.Write(nif.Length); terrain.Write(nif); }
            Write("cras\\terrain0.lf", Bytes(terrain));
            Write("cras\\blockobj0.lbf", new byte[0]);

            var lof = new BinaryWriter(new MemoryStream());
            // A model entry is the name's length (4), the name, the NIF's length and the NIF;
            // modeltable.nxt maps id 5 to the same name.
            lof.Write(4); lof.Write(Encoding.ASCII.GetBytes("lamp")); lof.Write(nif.Length); lof.Write(nif);
            Write("cras\\modeltable0.lof", Bytes(lof));
            Write("cras\\modeltable.nxt", "id\tname\r\n5\tlamp\r\n");

            // Cell 1, model 5, instance 7 at (10, 20, 30) in data axes, no rotation, scale 2.
            var loi = new BinaryWriter(new MemoryStream());
            loi.Write(1); loi.Write(5); loi.Write(7);
            // Position (10, 20, 30), a 3x3 identity rotation, then scale 2.
            foreach (float f in new[] { 10f, 20f, 30f, 1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f, 2f }) loi.Write(f);
            Write("cras\\main\\object0.loi", Bytes(loi));
            Mount();

            var city = new CityLoader("cras");
            var load = city.Load(null, null);
            // Load is an enumerator, and draining it in a loop runs the whole load at once with no
            // frames in between.
            while (load.MoveNext()) { }

            Assert.Equal((2, 0, 1), (city.TerrainCells, city.Blocks, city.PropInstances));
            var prop = city.Root.transform.Find("Props").GetChild(0);
            // The data is Z-up, so (10, 20, 30) becomes (10, 30, 20) in Unity with Y and Z
            // swapped.
            Assert.Equal(new Vector3(10f, 30f, 20f), prop.localPosition);
            Assert.Equal(Vector3.one * 2f, prop.localScale);
        }

        private static byte[] Bytes(BinaryWriter w) => ((MemoryStream)w.BaseStream).ToArray();

        /// <summary>
        /// Builds a DDS file: the "DDS " magic, the 124-byte header and pixelBytes of data. The
        /// header is 72 bytes before the pixel format, 32 in it and 20 after it.
        /// </summary>
        private static byte[] Dds(int width, int height, int mips, int pixelBytes)
        {
            var w = new BinaryWriter(new MemoryStream());
            w.Write(Encoding.ASCII.GetBytes("DDS "));
            // Size, flags (caps, height, width, pixel format, mip count), height, width, pitch,
            // depth, mips, 11 reserved.
            w.Write(124); w.Write(0x1 | 0x2 | 0x4 | 0x1000 | 0x20000); w.Write(height); w.Write(width);
            w.Write(0); w.Write(0); w.Write(mips); w.Write(new byte[44]);
            // Pixel format: size, FourCC flag, "DXT1", no bit counts or masks.
            w.Write(32); w.Write(0x4); w.Write(Encoding.ASCII.GetBytes("DXT1")); w.Write(new byte[20]);
            w.Write(new byte[20]);
            w.Write(new byte[pixelBytes]);
            return Bytes(w);
        }
    }
}
