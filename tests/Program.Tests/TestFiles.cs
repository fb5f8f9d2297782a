using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Program.Tests
{
    /// <summary>Small game files that tests write into their install.</summary>
    public static class TestFiles
    {
        /// <summary>An .xlt table: UTF-16 with its mark, a title and a blank line, then the header row and the rows.</summary>
        public static byte[] Xlt(params string[] rows) =>
            new byte[] { 0xFF, 0xFE }.Concat(Encoding.Unicode.GetBytes("stand-in\r\n\r\n" + string.Join("\r\n", rows) + "\r\n")).ToArray();

        /// <summary>
        /// A NiNode "Scene Root" holding one NiTriShape "Ground" placed at `at` with `scale`, whose
        /// data has the given vertices (x, y, z after each other, in data axes) and triangles; by
        /// default one triangle, the smallest model the game's builders take.
        /// </summary>
        public static byte[] Nif(float[] vertices = null, ushort[] triangles = null, (float x, float y, float z) at = default, float scale = 1f)
        {
            vertices ??= new[] { -1f, 0f, -2f, 1f, 0f, -2f, 0f, 1f, 2f };
            triangles ??= new ushort[] { 0, 1, 2 };
            return Nif(new[] { "NiNode", "NiTriShape", "NiTriShapeData" }, new ushort[] { 0, 1, 2 }, w =>
            {
                // NiNode: one child, no effects.
                AvObject(w, "Scene Root", default);
                w.Write(1u); w.Write(1); w.Write(0u);
                // NiTriShape: data block 2, no skin, no shader.
                AvObject(w, "Ground", at, scale);
                w.Write(2); w.Write(-1); w.Write((byte)0);
                // NiTriShapeData: vertices only (no normals, colours or UVs), a bound about the origin, triangles.
                w.Write(0); w.Write((ushort)(vertices.Length / 3)); w.Write((byte)0); w.Write((byte)0);
                w.Write((byte)1);
                foreach (var v in vertices) w.Write(v);
                w.Write((ushort)0); w.Write((byte)0);
                w.Write(0f); w.Write(0f); w.Write(0f); w.Write(vertices.Max(v => Math.Abs(v)) * 2f);
                w.Write((byte)0);
                w.Write((ushort)0); w.Write(-1);
                w.Write((ushort)(triangles.Length / 3)); w.Write((uint)triangles.Length); w.Write((byte)1);
                foreach (var i in triangles) w.Write(i);
                w.Write((ushort)0);
            });
        }

        /// <summary>
        /// A version 20.0.0.4 .nif of blocks of the given types (`blockTypes` indexes `types`),
        /// written by `blocks`; block 0 is the one root.
        /// </summary>
        public static byte[] Nif(string[] types, ushort[] blockTypes, Action<BinaryWriter> blocks)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(Encoding.ASCII.GetBytes("Gamebryo File Format, Version 20.0.0.4\n"));
            w.Write(0x14000004u); w.Write((byte)1); w.Write(0u);
            w.Write((uint)blockTypes.Length);
            w.Write((ushort)types.Length);
            foreach (var t in types) Str(w, t);
            foreach (var t in blockTypes) w.Write(t);
            w.Write(0u);
            blocks(w);
            w.Write(1u); w.Write(0);
            return ms.ToArray();
        }

        /// <summary>The NiAVObject part of a node or shape: no extra data, no rotation, properties or collision.</summary>
        public static void AvObject(BinaryWriter w, string name, (float x, float y, float z) at, float scale = 1f, int controller = -1)
        {
            Str(w, name); w.Write(0u); w.Write(controller);
            w.Write((ushort)0);
            w.Write(at.x); w.Write(at.y); w.Write(at.z);
            foreach (var m in new[] { 1f, 0f, 0f, 0f, 1f, 0f, 0f, 0f, 1f }) w.Write(m);
            w.Write(scale); w.Write(0u); w.Write(-1);
        }

        private static void Str(BinaryWriter w, string s)
        {
            w.Write((uint)s.Length);
            w.Write(Encoding.ASCII.GetBytes(s));
        }
    }
}
