// Stand-in for the Unity engine: GL immediate-mode drawing and Graphics.Blit. Nothing is drawn,
// so the drawing calls do nothing; only a GL.Clear on a render texture is remembered (its
// colour), so that ReadPixels from that texture returns it.

namespace UnityEngine
{
    public static class GL
    {
        public const int TRIANGLES = 4;
        public const int QUADS = 7;
        public const int LINES = 1;

        public static void PushMatrix()
        {
        }

        public static void PopMatrix()
        {
        }

        public static void LoadPixelMatrix(float left, float right, float bottom, float top)
        {
        }

        public static void Begin(int mode)
        {
        }

        public static void End()
        {
        }

        public static void Color(Color c)
        {
        }

        public static void TexCoord2(float x, float y)
        {
        }

        public static void Vertex3(float x, float y, float z)
        {
        }

        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            var rt = RenderTexture.active;
            if (clearColor && rt != null)
                rt.ClearColor = backgroundColor;
        }
    }

    public static class Graphics
    {
        /// <summary>Copies source into dest; with no pixels in render textures, only the clear
        /// colour carries over.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (source is RenderTexture src && dest != null)
                dest.ClearColor = src.ClearColor;
        }

        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
            Blit(source, dest);
        }
    }
}
