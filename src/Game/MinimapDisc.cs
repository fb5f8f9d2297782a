  namespace DriftCity.Game
{
  using UnityEngine;
  using UnityEngine.UI;

  //Minimap disc: a circular fan mesh sampling the map texture around the player's UV,
  //with a mask texture bound to the material's _MaskTex slot.
  public sealed class MinimapDisc : MaskableGraphic
  {
    Texture map, mask;
    Vector2 centre;                             //normalized texture UV of the player
    /// <summary>
    /// 0.115 is used only until the first Set call.
    /// </summary>
    float   radius = 0.115f,
            vScale = 1f, theta;                 //vertical radius scale and the rotation about this UV centre.

    public Texture MapTexture
    { get => map;  set { map = value;  SetMaterialDirty(); SetVerticesDirty(); } }
    public Texture MaskTexture
    { get => mask;  set { mask = value;  ApplyMask(); } }
    public Vector2 Centre  => centre;
    public float  UvRadius => radius;
    public float  Rotation => theta;

    /// <summary>
    /// The white texture keeps the Graphic drawable when no map texture is set.
    /// </summary>
    public override Texture mainTexture => map ? map : s_WhiteTexture;

    protected override void Awake()
    {
      base.Awake();
      Shader sh = Resources.Load<Shader>("DriftCityMinimapDisc");
      if(!sh) sh = Shader.Find("DriftCity/MinimapDisc");
      // If neither lookup finds the shader, the default material stays, and ApplyMask then returns
      // without binding a mask.
      if(sh) material = new Material( sh ) { name = "Minimap Disc" };
      ApplyMask();
    }

    //Bind the mask to the _MaskTex slot; white when no mask is set.
    void ApplyMask()
    {
      Material m = material;
      if(!m || m == defaultMaterial || !m.HasProperty("_MaskTex")) return;
      m.SetTexture( "_MaskTex", mask ? mask : Texture2D.whiteTexture );
      SetMaterialDirty();
    }

    public void Set( Vector2 uv, float uvRadius, float vRadiusScale, float rotation )
    {
      // Exact comparison: any change at all, however small, rebuilds the mesh.
      if(uv == centre && uvRadius == radius && vRadiusScale == vScale && rotation == theta) return;
      centre = uv;  radius = uvRadius;  vScale = vRadiusScale;  theta = rotation;  SetVerticesDirty();  //Mesh rebuild only when something moved
    }

    protected override void OnPopulateMesh( VertexHelper vh )
    {
      vh.Clear();
      Rect rect = rectTransform.rect;
      float rr = rect.width/2f;  Vector2 c = rect.center;
      Color32 tint = color;
      for(int i = 0; i < 50; i++)
      {
        // 0.12566371 is 2*pi/50, so the 50 vertices step once around the rim.
        float angle = i*0.12566371f, sin = Mathf.Sin(angle), cos = Mathf.Cos(angle);
        float p = Mathf.Sin(angle+theta), q = Mathf.Cos(angle+theta);
        // The rim position turns by theta while uv0 does not, which is what rotates the map under
        // a fixed disc.
        Vector3 pos = new Vector3( c.x + p*rr, c.y - q*rr, 0 );
        Vector4 uv0 = new Vector4( centre.x + sin*radius, centre.y + cos*radius*vScale, 0, 0 );   //map UV around the player
        Vector4 uv1 = new Vector4( (sin*.5f+.5f)*.9159664f, (cos*.5f+.5f)*.9159664f, 0, 0 );      //mask UV
        vh.AddVert( pos, tint, uv0, uv1, Vector3.back, new Vector4(1, 0, 0, -1) );
      }
      // The fan is pivoted on rim vertex 0 and has no centre vertex, which works because the
      // outline is convex.
      for(int i = 1; i < 49; i++) vh.AddTriangle( 0, i, i+1 );                 //convex fan
    }
  }
}
